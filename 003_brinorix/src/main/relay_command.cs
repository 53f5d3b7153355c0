using System;
using System.Windows.Input;

namespace brinorix
{
	/// <summary>
	/// A command that runs an action; always enabled.
	/// </summary>
	public class relay_command : ICommand
	{
		private readonly Action execute_;

		public relay_command( Action execute )
		{
			execute_ = execute;
		}

		public event EventHandler CanExecuteChanged { add { } remove { } }

		public bool CanExecute( object parameter ) => true;

		public void Execute( object parameter ) => execute_();
	}
}
