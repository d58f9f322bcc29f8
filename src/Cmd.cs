/*
 * Wraps an Action as an ICommand that is always enabled; Execute runs the action and ignores the
 * command parameter.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Wherefrom
{
    internal class Cmd : ICommand
    {
        private readonly Action run;
        public Cmd(Action run) { this.run = run; }
        /// <summary>
        /// Handlers are discarded because CanExecute always returns true, so there is never a
        /// change to report.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object p) { return true; }
        public void Execute(object p) { run(); }
    }
}
