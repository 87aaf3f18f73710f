using System.Text.RegularExpressions;
using Serilog;

namespace Syvanix
{
    /// <summary>
    /// Extracts markdown code blocks from LLM responses for file writing.
    /// </summary>
    public class MarkdownCodeExtractor
    {
        /// <summary>
        /// Represents a markdown code block with optional filename.
        /// </summary>
        public class CodeBlock
        {
            public string Language { get; set; } = "";
            public string Content { get; set; } = "";
            public string? FileName { get; set; }
            public int StartIndex { get; set; }
            public int EndIndex { get; set; }
        }

        /// <summary>
        /// Extracts all code blocks from a markdown text.
        /// </summary>
        public static List<CodeBlock> ExtractCodeBlocks(string markdown)
        {
            var blocks = new List<CodeBlock>();
            
            // Pattern: ```language filename\ncontent\n```
            // Also matches: ```language\ncontent\n```
            var pattern = @"^```+(\w*)[ \t]*([^\n]*)\n(.*?)^```+";
            var regex = new Regex(pattern, RegexOptions.Multiline | RegexOptions.Singleline);
            var matches = regex.Matches(markdown);

            foreach (Match match in matches)
            {
                var language = match.Groups[1].Value.Trim();
                var fileNameOrTitle = match.Groups[2].Value.Trim();
                var content = match.Groups[3].Value;

                string? fileName = null;

                // Check if the second group looks like a filename (has extension or path)
                if (!string.IsNullOrWhiteSpace(fileNameOrTitle))
                {
                    // Simple heuristic: if it contains a dot and no spaces, treat as filename
                    if (fileNameOrTitle.Contains('.') && !fileNameOrTitle.Contains(' '))
                    {
                        fileName = fileNameOrTitle;
                    }
                }

                blocks.Add(new CodeBlock
                {
                    Language = language,
                    Content = content,
                    FileName = fileName,
                    StartIndex = match.Index,
                    EndIndex = match.Index + match.Length
                });
            }

            Log.Debug("Extracted {Count} code blocks from markdown", blocks.Count);
            return blocks;
        }

        /// <summary>
        /// Extracts a filename from text preceding the code block (heuristic).
        /// Example: "Create file `hello.js`:" followed by code block.
        /// </summary>
        public static string? InferFileNameFromContext(string markdown, CodeBlock codeBlock)
        {
            if (codeBlock.FileName != null)
                return codeBlock.FileName;

            // Look at ~500 chars before the code block
            var contextStart = Math.Max(0, codeBlock.StartIndex - 500);
            var contextLength = codeBlock.StartIndex - contextStart;
            var context = markdown.Substring(contextStart, contextLength);

            // Look for patterns like:
            // - "Create file `hello.js`"
            // - "File: hello.js"
            // - "`hello.js`"
            var patterns = new[]
            {
                @"(?:create|save|write|update|modify)\s+(?:file\s+)?[`']?([a-zA-Z0-9_\-./\\]+\.[a-zA-Z0-9]+)[`']?",
                @"(?:file|path):\s*[`']?([a-zA-Z0-9_\-./\\]+\.[a-zA-Z0-9]+)[`']?",
                @"[`']([a-zA-Z0-9_\-./\\]+\.[a-zA-Z0-9]+)[`']"
            };

            foreach (var pattern in patterns)
            {
                var match = Regex.Match(context, pattern, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    var fileName = match.Groups[1].Value;
                    Log.Debug("Inferred filename from context: {FileName}", fileName);
                    return fileName;
                }
            }

            return null;
        }

        /// <summary>
        /// Determines if code blocks should be written to files rather than just displayed.
        /// </summary>
        public static bool ShouldWriteToFile(CodeBlock codeBlock, string markdown)
        {
            // If we have an explicit filename, write it
            if (codeBlock.FileName != null)
                return true;

            // If we can infer a filename from context, write it
            if (InferFileNameFromContext(markdown, codeBlock) != null)
                return true;

            // If the code block is very long (>100 lines), probably should be a file
            var lineCount = codeBlock.Content.Split('\n').Length;
            if (lineCount > 100)
                return true;

            // If it's a relatively large code block (>2000 chars), probably should be a file
            if (codeBlock.Content.Length > 2000)
                return true;

            // Check for file-like content (imports, class definitions, etc.)
            var hasImports = Regex.IsMatch(codeBlock.Content, @"^(import|using|require|include)\s", RegexOptions.Multiline);
            var hasClassDef = Regex.IsMatch(codeBlock.Content, @"^(class|function|def|public|private|protected)\s", RegexOptions.Multiline);

            if (hasImports || hasClassDef)
                return true;

            return false;
        }

        /// <summary>
        /// Generates a default filename based on language and timestamp.
        /// </summary>
        public static string GenerateDefaultFileName(CodeBlock codeBlock)
        {
            var extension = GetExtensionForLanguage(codeBlock.Language);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var baseName = $"generated_{timestamp}";
            return $"{baseName}{extension}";
        }

        private static string GetExtensionForLanguage(string language)
        {
            return language.ToLowerInvariant() switch
            {
                "javascript" or "js" => ".js",
                "typescript" or "ts" => ".ts",
                "python" or "py" => ".py",
                "csharp" or "cs" or "c#" => ".cs",
                "java" => ".java",
                "html" => ".html",
                "css" => ".css",
                "json" => ".json",
                "xml" => ".xml",
                "yaml" or "yml" => ".yml",
                "markdown" or "md" => ".md",
                "bash" or "sh" or "shell" => ".sh",
                "sql" => ".sql",
                "cpp" or "c++" => ".cpp",
                "c" => ".c",
                "go" => ".go",
                "rust" or "rs" => ".rs",
                "php" => ".php",
                "ruby" or "rb" => ".rb",
                _ => ".txt"
            };
        }
    }
}
