using System;
using System.ComponentModel;
using System.Windows.Documents;

namespace welsaLix.Worker
{
    /// <summary>
    /// The operation worker: runs one protocol operation at a time in the background, reports its progress
    /// (percentage, or intermediate when no percentage is known) and writes its log lines to the operation log document.
    /// </summary>
    public class BackgroundProtocolWork : INotifyPropertyChanged
    {
        private BackgroundWorker worker;
        private int operationProgressPercentage;
        private bool isOperationProgressIntermediate;
        private object document;   // FlowDocument; kept untyped so that the worker runs where WPF is not loaded

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>The operation log (shown by the main window).</summary>
        public FlowDocument Document
        {
            get { return (FlowDocument)document; }
            set { document = value; }
        }

        /// <summary>The result of the last operation: 0 done, otherwise its error code (-1: it threw).</summary>
        public int LastResult { get; private set; }

        public bool IsWorkerBusy
        {
            get { return worker != null && worker.IsBusy; }
        }

        public int OperationProgressPercentage
        {
            get { return operationProgressPercentage; }
            set
            {
                operationProgressPercentage = value;
                OnPropertyChanged("OperationProgressPercentage");
            }
        }

        public bool IsOperationProgressIntermediate
        {
            get { return isOperationProgressIntermediate; }
            set
            {
                isOperationProgressIntermediate = value;
                OnPropertyChanged("IsOperationProgressIntermediate");
            }
        }

        /// <summary>Prepares the worker; started from the UI thread, its progress and end come back on that thread.</summary>
        public void Init()
        {
            worker = new BackgroundWorker { WorkerReportsProgress = true };

            worker.DoWork += (sender, e) =>
            {
                e.Result = ((Func<BackgroundProtocolWork, int>)e.Argument)(this);
            };

            worker.ProgressChanged += (sender, e) =>
            {
                if (e.ProgressPercentage >= 0)
                {
                    IsOperationProgressIntermediate = false;
                    OperationProgressPercentage = e.ProgressPercentage;
                }
                else
                {
                    IsOperationProgressIntermediate = true;
                }

                if (e.UserState is string line)
                {
                    AppendLog(line);
                }
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                LastResult = e.Error != null ? -1 : (int)e.Result;

                if (e.Error != null)
                {
                    AppendLog(e.Error.Message);
                }

                IsOperationProgressIntermediate = false;
                OnPropertyChanged("IsWorkerBusy");
            };
        }

        /// <summary>Starts an operation (returning 0 when done, else an error code); false while another one runs.</summary>
        public bool RunOperation(Func<BackgroundProtocolWork, int> operation)
        {
            if (IsWorkerBusy)
            {
                return false;
            }

            OperationProgressPercentage = 0;
            worker.RunWorkerAsync(operation);
            OnPropertyChanged("IsWorkerBusy");
            return true;
        }

        /// <summary>Called by the running operation: a percentage (negative: intermediate) and an optional log line.</summary>
        public void ReportProgress(int percentage, string line = null)
        {
            worker.ReportProgress(percentage, line);
        }

        private void AppendLog(string line)
        {
            if (document != null)
            {
                AddParagraph(line);
            }
        }

        private void AddParagraph(string line)
        {
            Document.Blocks.Add(new Paragraph(new Run(line)));
        }
    }
}
