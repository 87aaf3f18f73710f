/*
 * Copies a stored context entry into read-only display properties, deriving a shortened title from
 * the content and turning the category into text.
 */
using System;
using System.Collections.Generic;
using Syvanix;

namespace DralaLio.ViewModels
{
    public class ContextEntryViewModel
    {
        public string Id { get; }
        public string Title { get; }
        public string Content { get; }
        public string Category { get; }
        public int Importance { get; }
        public bool IsResolved { get; }
        public List<string> Tags { get; }
        public DateTime CreatedAt { get; }

        public ContextEntryViewModel(ContextEntry entry)
        {
            Id = entry.Id;
            // Keeps the first 50 characters and adds an ellipsis, so 80 characters of content show
            // as 53; content of 50 or fewer characters is used whole. Content must not be null
            // here.
            Title = entry.Content.Length > 50 ? entry.Content.Substring(0, 50) + "..." : entry.Content;
            Content = entry.Content;
            Category = entry.Category.ToString();
            Importance = entry.Importance;
            IsResolved = entry.IsResolved;
            Tags = entry.Tags;
            CreatedAt = entry.CreatedAt;
        }
    }
}
