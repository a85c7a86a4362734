/*
 * Raises events that carry a progress value as a double and status messages as strings.
 */
using System;

namespace dalnefen.Toolkit14
{
    public interface IProgressReporter
    {
        public event EventHandler<double> PercentReceived;
        public event EventHandler<string> MessageReceived;
    }
}
