/*
 * Drives one run of the bundle's command. StartAction asks the engine to plan; OnPlanComplete
 * starts apply on success; OnProgress reports the percentage and, once a cancel was confirmed,
 * answers Cancel; OnApplyComplete closes any open question and writes the last message. SetState
 * keeps isRunning and isFinished together and refreshes IsActionEnabled. isCancelRequested is set
 * by Cancel on the window's thread and read in the engine callbacks. CancelMessageBox must be
 * assigned before Cancel runs during an action or OnApplyComplete fires.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace UISetup.Bootstrapper
{
    /// <summary>
    /// The setup window's state. Engine callbacks arrive on the engine's thread; WPF hands the
    /// property changes on to the window's thread, and CancelMessageBox closes through its owner's
    /// dispatcher.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        #region Members

        private readonly BootstrapperApplication bootstrapper;

        private string message;

        private int progress;

        private bool isRunning;

        private bool isFinished;

        private bool isCancelRequested;

        #endregion

        #region Constructor

        public MainViewModel(BootstrapperApplication bootstrapper)
        {
            this.bootstrapper = bootstrapper;
            // The handlers are attached here, before StartAction can call Plan, so no completion
            // or progress event is missed.
            bootstrapper.PlanComplete += OnPlanComplete;
            bootstrapper.Progress += OnProgress;
            bootstrapper.ApplyComplete += OnApplyComplete;
            Message = string.Format("Click {0} to start.", ActionName);
        }

        #endregion

        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;

        public CloseableMessageBox CancelMessageBox { get; set; }

        public string ActionName
        {
            get { return bootstrapper.Command.Action.ToString(); }
        }

        public string Message
        {
            get { return message; }
            private set { message = value; OnPropertyChanged("Message"); }
        }

        public int Progress
        {
            get { return progress; }
            private set { progress = value; OnPropertyChanged("Progress"); }
        }

        /// <summary>
        /// The action can be started once: not while it runs, and not after it ended.
        /// </summary>
        public bool IsActionEnabled
        {
            get { return !isRunning && !isFinished; }
        }

        #endregion

        #region Methods

        public void StartAction()
        {
            SetState(true, false);
            Message = string.Format("{0} in progress...", ActionName);
            // Plan only starts the work; its outcome arrives later through OnPlanComplete.
            bootstrapper.Engine.Plan(bootstrapper.Command.Action);
        }

        /// <summary>
        /// While the action runs, asks whether to cancel it and returns false: the window stays
        /// until the action ends. When nothing runs, returns true: the window may close.
        /// </summary>
        public bool Cancel()
        {
            if (!isRunning)
            {
                return true;
            }

            // The modal question blocks only the window; the engine keeps running, and a Yes
            // merely sets the flag that OnProgress turns into a cancel at its next callback.
            if (CancelMessageBox.Show(string.Format("Do you want to cancel the {0}?", ActionName), "Cancel") == MessageBoxResult.Yes)
            {
                isCancelRequested = true;
            }
            // Even after Yes the window stays open; it can close only once Finish has cleared
            // isRunning.
            return false;
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A status of zero or more counts as success; a negative one skips Apply, and Finish
            // reports it as the run's failure.
            if (e.Status >= 0)
            {
                // IntPtr.Zero passes no parent window handle to Apply.
                bootstrapper.Engine.Apply(IntPtr.Zero);
            }
            else
            {
                Finish(e.Status);
            }
        }

        private void OnProgress(object sender, ProgressEventArgs e)
        {
            Progress = e.OverallPercentage;
            if (isCancelRequested)
            {
                // Answering Cancel asks the engine to stop. The run then ends with a negative
                // status, which Finish reports as cancelled because the flag is still set.
                e.Result = Result.Cancel;
            }
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // If the cancel question is still open when apply ends, it is closed so its Show
            // returns No.
            CancelMessageBox.Close();
            Finish(e.Status);
        }

        private void Finish(int status)
        {
            if (status >= 0)
            {
                Message = string.Format("{0} completed successfully.", ActionName);
            }
            else if (isCancelRequested)
            {
                Message = string.Format("{0} was cancelled.", ActionName);
            }
            else
            {
                // X8 prints the status as eight hex digits of its 32-bit pattern; for example, a
                // status of -1 is shown as 0xFFFFFFFF.
                Message = string.Format("{0} failed with error 0x{1:X8}.", ActionName, status);
            }
            SetState(false, true);
        }

        private void SetState(bool running, bool finished)
        {
            isRunning = running;
            isFinished = finished;
            // Only IsActionEnabled is announced, because it is the one property that reads both
            // fields.
            OnPropertyChanged("IsActionEnabled");
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The handler is copied first so that a subscriber removed between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
