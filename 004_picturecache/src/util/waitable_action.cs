using log4net;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace picture_cache.util
{
	/// <summary>
	/// Runs one action at a time: concurrent callers share and wait on the running task instead of
	/// starting another one.
	/// </summary>
	public class waitable_action
	{
		private static log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public waitable_action(Action action, string action_name)
		{
			this.action_ = action;
			this.action_name_ = action_name;
		}

		private void do_action()
		{
			// Waits until the starter has published the task, so action_task_ is set before it is
			// cleared after the action finishes.
			while(true)
			{
				lock(this)
				{
					if (action_task_ != null)
						break;
				}	
				System.Threading.Thread.Sleep (25);
			}
			logger.Info ("action " + action_name_ + " " + action_index_);
			try
			{
				action_ ();
				logger.Info ("action " + action_name_ + " " + action_index_ + " - complete");
			}
			finally
			{
				// Cleared also when the action throws, so the next call runs it again.
				lock(this)
				{
					action_task_ = null;
					++action_index_;
				}
			}
		}

		public void do_action_sync()
		{
			Task task;
			lock(this)
			{
				task = action_task_;
			}
			// Checked again where the task is published, so of two callers that both saw null only
			// one starts a task and the other waits on it.
			if (task == null)
			{
				lock(this)
				{
					if (action_task_ == null)
						action_task_ = Task.Run (() => do_action ());
					task = action_task_;
				}
			}
			try
			{
				task.Wait ();
			}
			catch (Exception ex)
			{
				logger.Error ("Error doing action " + ex);
			}
		}

		private Task action_task_ = null;
		private Action action_ = null;
		private int action_index_ = 0;
		private string action_name_ = null;
	}
}
