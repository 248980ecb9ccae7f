/*
 * Passes trace text to subscribers of the MyTrace event rather than writing it anywhere itself,
 * first running it through the overridable FilterMessage.
 */
using System;
using System.Diagnostics;


namespace Belvofen.Nornerex.FenriZo
{
    public class TraceListnerBase:TraceListener
    {
        
		public TraceListnerBase()
		{
		}

		public override void  Write(string message)
		{
		    message = FilterMessage(message);
            if (MyTrace != null) MyTrace(message);
		}

		public virtual string FilterMessage(string message)
		{
		    return message;
		}
		public override void WriteLine(string message)
		{
		    message = FilterMessage(message);
		    // Unlike Write, text that filters to empty is dropped here, so no bare newline is
		    // raised.
		    if (message.Length <= 0) return;
		    if (MyTrace != null) MyTrace(message+Environment.NewLine);
		}

        public delegate void ChangeHandlerMyTrace(string txt);
        public event ChangeHandlerMyTrace MyTrace;
       
        public void SetLevel(SourceLevels level)
        {
            // Replaces any previous filter on this listener.
            Filter = new EventTypeFilter(level);
        }


    }
}
