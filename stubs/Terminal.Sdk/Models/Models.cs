// Stand-in for the cloud terminal SDK's models: only the members this program calls.
using System;

namespace Terminal.Sdk.Models
{
    public class UpdateAttributeBody
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class TerminalTask
    {
        public Guid Id { get; set; }

        public TerminalTaskStatus Status { get; set; }

        public object Result { get; set; }
    }

    public enum TerminalTaskStatus
    {
        New,
        Success,
        Error
    }

    public class EmptyTaskPayload
    {
    }
}
