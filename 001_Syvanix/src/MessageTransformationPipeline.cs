/*
 * Passes an LLMMessage through an ordered chain of transformers, each receiving the previous one's
 * output along with the target model's ModelInfo. Transformers run in the order they were added,
 * and Clear empties the chain. One transformer drops empty messages for Anthropic or Claude
 * providers by returning null. The other rewrites toolCallId entries inside dictionary content
 * parts to suit Anthropic, Claude or Mistral, changing those dictionaries in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syvanix
{
    public interface IMessageTransformer
    {
        LLMMessage Transform(LLMMessage message, ModelInfo modelInfo);
    }

    public class ModelInfo
    {
        public string ProviderId { get; set; }
        public string ModelId { get; set; }
        public bool SupportsToolCalling { get; set; }
        public bool SupportsImages { get; set; }
        public bool SupportsReasoning { get; set; }
    }

    public class MessageTransformationPipeline
    {
        private readonly List<IMessageTransformer> _transformers = new List<IMessageTransformer>();

        public void Add(IMessageTransformer transformer)
        {
            _transformers.Add(transformer);
        }

        public LLMMessage Apply(LLMMessage message, ModelInfo modelInfo)
        {
            var transformedMessage = message;
            foreach (var transformer in _transformers)
            {
                // A null returned by one transformer is handed to the next, and the id sanitizer
                // tolerates it through its null-conditional checks.
                transformedMessage = transformer.Transform(transformedMessage, modelInfo);
            }
            return transformedMessage;
        }

        public void Clear()
        {
            _transformers.Clear();
        }
    }

    public class EmptyMessageFilterTransformer : IMessageTransformer
    {
        public LLMMessage Transform(LLMMessage message, ModelInfo modelInfo)
        {
            // Only providers whose id equals "anthropic" or contains "claude" are filtered; all
            // others pass through untouched.
            if (modelInfo?.ProviderId == "anthropic" || (modelInfo?.ProviderId?.Contains("claude") ?? false))
            {
                if (string.IsNullOrEmpty(message?.Content?.ToString()))
                {
                    return null;
                }
                if (message?.Content is List<object> parts)
                {
                    // Drops whitespace-only string parts and keeps every other part. For example,
                    // [" ", image] becomes [image], while ["", " "] makes the message null.
                    var filteredParts = parts.Where(p => !(p is string s && string.IsNullOrWhiteSpace(s))).ToList();
                    if (filteredParts.Count == 0)
                    {
                        return null;
                    }
                    message.Content = filteredParts.Count > 0 ? filteredParts : message.Content;
                }
            }
            return message;
        }
    }

    public class ToolCallIdSanitizerTransformer : IMessageTransformer
    {
        public LLMMessage Transform(LLMMessage message, ModelInfo modelInfo)
        {
            if (message?.Content is List<object> parts)
            {
                foreach (var part in parts)
                {
                    if (part is Dictionary<string, object> dict && dict.TryGetValue("toolCallId", out var id))
                    {
                        var sanitizedId = SanitizeToolCallId(id?.ToString(), modelInfo);
                        dict["toolCallId"] = sanitizedId;
                    }
                }
            }
            return message;
        }

        private string SanitizeToolCallId(string id, ModelInfo modelInfo)
        {
            if (string.IsNullOrEmpty(id))
            {
                return id;
            }

            if (modelInfo?.ProviderId?.Contains("claude") == true || modelInfo?.ProviderId?.Contains("anthropic") == true)
            {
                // Characters other than letters, digits, '_' and '-' become '_', e.g. "call.1:x"
                // becomes "call_1_x".
                return System.Text.RegularExpressions.Regex.Replace(id, @"[^a-zA-Z0-9_-]", "_");
            }
            else if (modelInfo?.ProviderId?.Contains("mistral") == true)
            {
                var sanitized = System.Text.RegularExpressions.Regex.Replace(id, @"[^a-zA-Z0-9]", "");
                // Mistral ids end as exactly nine alphanumerics. "call_ab-12" strips to "callab12"
                // and pads to "callab120", while "toolu_01ABCDEFGH" is cut to "toolu01AB".
                if (sanitized.Length <= 9)
                {
                    return sanitized.PadRight(9, '0');
                }
                return sanitized.Substring(0, 9).PadRight(9, '0');
            }

            return id;
        }
    }
}
