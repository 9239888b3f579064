/*
 * Wraps one action as a WPF command that is always enabled; CanExecuteChanged has empty accessors,
 * so it never fires, and the command parameter goes straight to the action.
 */
using System;
using System.Windows.Input;

namespace VelmeVo.Common
{
    /// <summary>
    /// 绑定到按钮的命令：执行时把CommandParameter交给构造时给出的方法，始终可执行
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;

        public DelegateCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
