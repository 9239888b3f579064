/*
 * Holds the progress-bar values that the update window binds to and its worker thread writes, as
 * one lazily created instance that raises PropertyChanged on every set.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System;

namespace VelmeVo.Update
{
    public class UpdateViewData : INotifyPropertyChanged
    {
        static readonly Object m_LockHelper = new Object();

        static UpdateViewData m_instance = null;

        /// <summary>
        /// Stays 100 until the worker sets it to the number of files to update.
        /// </summary>
        private double m_ProgressBarMaximum = 100;
        private double m_ProgressBarVaule;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private UpdateViewData()
        {

        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once an instance exists, and the
        /// inner test keeps two threads that both saw null from creating two instances.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UpdateViewData GetInstance()
        {
            if (m_instance == null)
            {
                lock (m_LockHelper)
                {
                    if (m_instance == null)
                    {
                        m_instance = new UpdateViewData();
                    }
                }
            }
            return m_instance;
        }

        public double ProgressBarMaximum
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_ProgressBarMaximum; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_ProgressBarMaximum = value; FirePropertyChanged("ProgressBarMaximum"); }
        }

        public double ProgressBarVaule
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_ProgressBarVaule; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_ProgressBarVaule = value; FirePropertyChanged("ProgressBarVaule"); }
        }

        /// <summary>
        /// Raises PropertyChanged with the name passed by each setter, which must equal the
        /// property name the binding uses.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void FirePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
