using System;

namespace MicroBuild.Signing
{
    /// <summary>
    /// Raised when a task's configuration files are not in the expected form.
    /// </summary>
    public class TaskException : Exception
    {
        public TaskException(string message) : base(message)
        {
        }
    }
}
