/*
 * Copies a tracked task into read-only display properties, turning its status into text and
 * reducing its error collection to a count.
 */
using System;
using System.Collections.Generic;
using Syvanix;

namespace DralaLio.ViewModels
{
    public class TaskEntryViewModel
    {
        public string Id { get; }
        public string Title { get; }
        public string Status { get; }
        public string Mode { get; }
        public string Todos { get; }
        public string Notes { get; }
        public int ErrorCount { get; }
        public DateTime CreatedAt { get; }
        public DateTime ModifiedAt { get; }

        public List<TaskItem> TaskItems { get; }

        public TaskEntryViewModel(TaskEntry task)
        {
            Id = task.Id;
            Title = task.Title;
            Status = task.Status.ToString();
            Mode = task.Mode;
            Todos = task.Todos;
            Notes = task.Notes;
            // Only the number of errors is kept, and Errors must not be null.
            ErrorCount = task.Errors.Count;
            CreatedAt = task.CreatedAt;
            ModifiedAt = task.ModifiedAt;
            // A missing item list becomes an empty one, so TaskItems is never null; otherwise the
            // task's own list is used.
            TaskItems = task.TaskItems ?? new List<TaskItem>();
        }
    }
}
