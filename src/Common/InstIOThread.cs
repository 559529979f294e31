/*
 * Runs a consumer loop on its own thread that writes queued trace objects to one trace writer. The
 * queue is built with a callback that only sets an event; Go waits on that event, writes every
 * queued item, flushes, and waits again. The writer is closed and the event released only when the
 * loop ends through an exception.
 */
namespace CYRIVO.DataGate.Common
{
   using System;
   using System.Threading;

   internal class InstIOThread : IDisposable
   {
      AutoResetEvent m_signal;
      readonly ITraceWriter m_tw;

      public InstIOThread(ITraceWriter writer)
      {
         m_tw = writer;
         Queue = new ActiveTraceQueue(Wakeup);
         m_signal = new AutoResetEvent(false);
      }

      private void Wakeup(TraceObject trace)
      {
         m_signal.Set();
      }

      public ActiveTraceQueue Queue {get;}

      public void Go()
      {
         try
         {
            for(;;)
            {
               m_signal.WaitOne();
               // Reset before the drain, so a trace queued during it signals the next round.
               m_signal.Reset();
               // Drains until the queue is empty, because several enqueues can collapse into one
               // set of the event.
               while (Queue.Count > 0)
                  m_tw.WriteTrace(Queue.Dequeue());
               m_tw.Flush(); 
            }
         }
         finally
         {
            m_signal.Dispose();
            m_tw.Close();
            this.Dispose();
         }
      }

      #region Dispose

      public void Dispose()
      {
         Dispose(true);
      }

      protected virtual void Dispose(bool bIsDisposing)
      {
         if (bIsDisposing)
         {
            m_signal?.Dispose();
            m_signal = null;
         }
      }
      #endregion
   }
}
