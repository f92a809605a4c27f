using System;
using System.Threading;
namespace dradaria.agent.framework.util
{
	/// <summary>
	/// Runs Execute on a background thread and blocks the caller for at most Timeout milliseconds;
	/// if the time runs out, the thread is aborted.
	/// </summary>
	public abstract class SemiSynchCommand
	{
		/// <summary>
		/// -1 means wait forever when passed to Thread.Join.
		/// </summary>
		private int m_Timeout = -1;

		protected SemiSynchCommand(string CommandName, int timeout)
		{
			
			m_CreationTime = DateTime.Now; 
			m_CommandName = CommandName;
			m_Timeout = timeout;
		}

        public string Name
        {
            get { return m_CommandName; }            
        }
        public string LastError
        {
            get { return m_LastError; }            
        }
        public bool SuccessLastRun
        {
            get { return m_Success; }            
        }
        public int NrRuns
        {
            get { return _NrRuns; }            
        }
        public DateTime CreationTime
        {
            get { return m_CreationTime; }            
        }
        public int Timeout
        {
            get { return m_Timeout; }    
            set { m_Timeout = value; }        
        }
        /// <summary>
        /// Returns true if the statement has terminated its execution.
        /// If the call returns false, its not always a problem, the command might just have timed out and therefore being killed.
        /// 
        /// Reasons to Wait longer :
        /// 
        ///  o We might wish to start a resource intensive (CPU) command after all previous has finished, but we can accept a certain execution delay.
        ///  
        /// Reasons not to wait : 
        ///  o 1) If the command can be started at high frequency, waiting for the initial command might only cause a problem of further delay of what might be a number of possibly queue requests.
        ///  o 2) If the thread have been started with a fixed frequency, the execution of a new command running in another thread might mess up the logic there.
        /// </summary>
        /// <param name="waitTime"></param>
        /// <returns></returns>
        
        public bool HasExecutionTerminated( TimeSpan waitTime )
        {
            bool _ret = false;
            // If IsRunning is true, Run is still inside its Join, and m_currThread has not yet
            // been set back to null.
            if ( IsRunning )
            {
                try
                {
                    _ret = m_currThread.Join( waitTime );
                }
                catch
                {
                    _ret = true; // WE have stopped running since the thread has been aborted
                }
            }
            else
                _ret = true;
            return _ret;
        }

        public bool IsRunning
		{
			get {
                return m_IsRunning;
			}
		}

        public int StartTicks
        {
            get { return m_StartTicks; }
        }
        /// <summary>
        /// Returns how long the command have been running so far ( in case its not completed yet )
        /// </summary>
        public int ElapsedTicks
        {
            get
            {
                // TickCount wraps about every 24.9 days; the int subtraction still gives the right
                // difference as long as the interval is shorter than that.
                return Environment.TickCount - m_StartTicks;
            }
        }
        /// <summary>
        /// Returns if the command has timed out..... 
        /// </summary>
        public bool HasTimedOut
        {
            get
            {
                // This compares the last run's duration against Timeout. With the default of -1,
                // any finished run counts as timed out.
                return m_EndTicks - m_StartTicks >= m_Timeout;
            }
        }

        public bool Run(int timeout)
        {
            m_Timeout = timeout;
            return Run();                
        }
		public bool Run()
		{                     
			// The initial result is set before the thread starts, so a worker that finishes at
			// once keeps its own result.
			m_currThread = new Thread( new ThreadStart( ExecuteAsynch ) );
            m_currThread.IsBackground = true;
            m_currThread.Name = m_CommandName;
			m_IsRunning		  = true;
			m_Success		  = true;
			m_LastError       = "Success";
			m_StartTicks = Environment.TickCount; 
			m_currThread.Start();

			try
			{
				if (!m_currThread.Join(m_Timeout))
				{
					try
					{
						m_currThread.Abort();
					}
					catch
					{
					}
					// Set after the abort, so a worker that was cut off partway does not leave a
					// success result behind.
					m_Success = false;
					m_LastError = "Operation : " + m_CommandName +" has timed out after " + m_Timeout.ToString() + " ms";
				}
			}
			catch (Exception e)
			{
				m_Success = false;
				m_LastError = e.Message;       
			}
			m_currThread	= null;
			m_EndTicks		= Environment.TickCount;
			OnExecutionEnd();
			m_IsRunning		= false;
			_NrRuns ++;
			return m_Success;
		}
		/// <summary>
		/// Called when the command have ended running
		/// </summary>
		protected virtual void OnExecutionEnd() 
		{
		
		}
		/// <summary>
		/// We have to wrap this command in a try/catch block because we dont want to throw an exception. 
		/// </summary>
		private void ExecuteAsynch()
		{
			try 
			{
				// Writes to the shared fields from the worker thread. Run reads them only after
				// Join, or overrides them after an abort.
				m_Success	= Execute (out m_LastError);	
			}
			catch (Exception e)
			{
				m_LastError = e.Message;
                if ( e.InnerException != null )
                {
                    m_LastError += " InnerException : " + e.InnerException.Message;
                }
				m_Success	= false;
			}
		}
		protected abstract bool Execute(out string errorMessage);        
		protected bool m_Success;
        private string m_LastError;
        private string m_CommandName;
		private int m_StartTicks;
		private int m_EndTicks;
		protected DateTime m_CreationTime;
		protected Thread m_currThread;
		protected bool m_IsRunning;
		private int _NrRuns;	
	}
}
