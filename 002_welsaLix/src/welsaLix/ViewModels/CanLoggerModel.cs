/*
 * Logs CAN traffic and keeps a per-ID summary for the view. RunLogger starts a background task
 * that configures the interface and clears both lists through Dispatch. It then reads messages
 * into Items, each stamped with the milliseconds since the start. About every 0.1 s it dispatches
 * UpdateSortedFramesTest, which merges Items from the shared index onward into SortedItems, one
 * entry per Id in ascending order. Cancelling tokenSource ends the loop, closes the interface and
 * clears IsLoggerRunning. ToArray packs Items into 17-byte records.
 */
using System;
using System.ComponentModel;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using welsaLix.Hardware.UCI.Communication;
using System.Windows;
using System.Diagnostics;
using System.Windows.Threading;
using System.Linq;

namespace welsaLix.ViewModels
{
    public class CanLoggerModel : INotifyPropertyChanged
    {
        /// <summary>
        /// RunLogger replaces this source on each run, so the stop signal has to go to the current
        /// instance.
        /// </summary>
        public CancellationTokenSource tokenSource = new CancellationTokenSource();

        private int strindex;
        /// <summary>
        /// Position in Items up to which entries are already merged into SortedItems; RunLogger
        /// resets it to 0.
        /// </summary>
        public int index
        {
            get
            {
                return strindex;
            }
            set
            {
                strindex = value;
            }
        }


        private ObservableCollection<TimedCanMessage> items = new ObservableCollection<TimedCanMessage>();

        public ObservableCollection<TimedCanMessage> Items
        {
            get
            {
                return items;
            }
            set
            {
                items = value;
            }
        }

        private ObservableCollection<TimedCanMessage> sortedItems = new ObservableCollection<TimedCanMessage>();

        public ObservableCollection<TimedCanMessage> SortedItems
        {
            get
            {
                return sortedItems;
            }
            set
            {
                sortedItems = value;
            }
        }

        
        /// <summary>
        /// Each message contributes 17 bytes at offset i * 17; for example, three messages give 51
        /// bytes, with the third at offset 34. Array.Copy throws if a message's own array is
        /// shorter than 17 bytes.
        /// </summary>
        public byte[] ToArray()
        {
            // The snapshot's length fixes the buffer size, even if Items grows during the copy.
            var timedMessages = Items.ToArray();
            var arr = new byte[timedMessages.Length * 17];
            for (var i = 0; i < timedMessages.Length; i++)
            {
                Array.Copy(timedMessages[i].ToArray(), 0, arr, i * 17, 17);
            }

            return arr;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>Runs an update of the lists the view shows: on the application's dispatcher (without a window, the caller's own).</summary>
        public Action<Action> Dispatch { get; set; } = action => Application.Current.Dispatcher.Invoke(action, DispatcherPriority.DataBind);

        private bool isLoggerRunning;
        private readonly Stopwatch stopwatchSortedFrames = new Stopwatch();

        public bool IsLoggerRunning
        {
            get
            {
                return isLoggerRunning;
            }
            // Both names are raised because IsLoggerStopped is derived from the same field.
            set
            {
                this.isLoggerRunning = value;
                this.OnPropertyChanged("IsLoggerRunning");
                this.OnPropertyChanged("IsLoggerStopped");
            }
        }

        public bool IsLoggerStopped
        {
            get
            {
                return !this.isLoggerRunning;
            }
        }

        private string strLoggerError = string.Empty;
        public string StrLoggerError
        {
            get
            {
                return this.strLoggerError;
            }
            set
            {
                this.strLoggerError = value;
                this.OnPropertyChanged("StrLoggerError");
            }
        }
        

        private string strBusload = string.Empty;
        public string StrBusload
        {
            get
            {
                return this.strBusload;
            }
            set
            {
                this.strBusload = value;
                this.OnPropertyChanged("StrBusload");
            }
        }

        private string strItemCount = "";
        public string StrItemCount
        {
            get
            {
                return this.strItemCount;
            }
            set
            {
                this.strItemCount = value;
                this.OnPropertyChanged("StrItemCount");
            }
        }

        
        /// <summary>
        /// Steps run in order and stop at the first non-zero result, setting StrLoggerError to a
        /// short code and returning false.
        /// </summary>
        private bool StartCommunication(uint baudrate)
        {
            if (General.WaitForReconnection(2000) != 0)
            {
                this.StrLoggerError = "WaitForReconnectionTimeout";
                return false;
            }

            if (CAN.SetConfiguration(CAN.Parameter.BAUDRATE, baudrate) != 0)
            {
                this.StrLoggerError = "SetConfigurationError";
                return false;
            }

            if (CAN.SetFiltersAcceptAll() != 0)
            {
                this.StrLoggerError = "SetFilter";
                return false;
            }

            return true;
        }

        private void StopCommunication()
        {
            General.AskForInterfaceClose();
        }

        
        public void RunLogger(uint baudrate)
        {
            tokenSource = new CancellationTokenSource();
            var token = tokenSource.Token;
            Task.Factory.StartNew(async () =>
            {
                // The flag is set before the start check, so a failed start shows running briefly,
                // then false at the end.
                this.IsLoggerRunning = true;
                if (this.StartCommunication(baudrate))
                {
                    // Clearing goes through Dispatch so the lists change on the dispatcher's
                    // thread; index is reset after so merging restarts at the first new message.
                    this.Dispatch(this.Items.Clear);
                    this.Dispatch(this.SortedItems.Clear);
                    this.index = 0;
                    CanMessage msg;
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();
                    var stopwatchValue = stopwatch.Elapsed.TotalSeconds;

                    while (!token.IsCancellationRequested)
                    {
                        // A zero result means a message was read; otherwise the loop just moves on
                        // to the throttle check.
                        if (CAN.ReadMessageNoTimeout(out msg, 5000) == 0)
                        {
                            this.Items.Add(new TimedCanMessage(msg, stopwatch.Elapsed.TotalMilliseconds));
                        }

                        // Throttles merging: a check at 0.05 s continues, while one at 0.12 s
                        // dispatches the merge and moves the mark to 0.12.
                        if (stopwatch.Elapsed.TotalSeconds - stopwatchValue < 0.1) continue;
                        this.Dispatch(this.UpdateSortedFramesTest);
                        stopwatchValue = stopwatch.Elapsed.TotalSeconds;
                    }

                    // Reached only after cancellation and only if communication started.
                    this.StopCommunication();
                    stopwatch.Stop();
                }

                this.IsLoggerRunning = false;
            }, token);
        }
        /// <summary>
        /// Walks Items from the stored index and folds each message into SortedItems, which holds
        /// one entry per Id sorted ascending.
        /// </summary>
        public void UpdateSortedFramesTest()
        {

            stopwatchSortedFrames.Restart();
            {
                // This loop variable hides the field and starts from the field's value.
                for (var index = this.index; index < this.Items.Count; index++)
                {
                    var item = this.Items[index];
                    var inserted = false;
                    for (var i = 0; i < this.SortedItems.Count; i++)
                    {
                        // With a matching Id, the new message takes over the old entry's Count and
                        // AveragesTab and replaces it. For example, old Time 100 and Count 2 with
                        // new Time 150 gives Count 3, CurrentCycleTime 50, stored in slot 3 % 3 =
                        // 0.
                        if (this.SortedItems[i].Id == item.Id)
                        {

                            item.Count = this.SortedItems[i].Count;
                            item.AveragesTab = this.SortedItems[i].AveragesTab;

                            item.Count += 1;
                            item.CurrentCycleTime = item.Time - this.SortedItems[i].Time;

                            this.SortedItems[i] = item;

                            this.SortedItems[i].AveragesTab[this.SortedItems[i].Count % 3] = this.SortedItems[i].CurrentCycleTime;
                            inserted = true;
                            break;
                        }
                        // The first larger Id marks the sorted position: with Ids 0x100 and 0x200,
                        // an item with Id 0x180 goes in at position 1.
                        if (this.SortedItems[i].Id > item.Id)
                        {
                            item.Count += 1;

                            this.SortedItems.Insert(i, item);
                            inserted = true;
                            break;
                        }
                    }

                    // Reached when the list is empty or the Id is larger than every entry.
                    if (!inserted)
                    {
                        item.Count += 1;

                        this.SortedItems.Add(item);
                    }
                    // Advanced after each item so the next call resumes right after the last
                    // merged message.
                    this.index = index + 1;
                }  
            }

            stopwatchSortedFrames.Stop();
            // With the loop variable out of scope, index here is the field: the merged count and
            // the elapsed milliseconds.
            Console.WriteLine($"s: {index} {stopwatchSortedFrames.Elapsed.TotalMilliseconds}"
            );
        }
    }
}
