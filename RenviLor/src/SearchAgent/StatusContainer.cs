/*
 * Keeps the status of a search: one message with a tooltip and state, a service state, and a
 * progress entry per camera name. SetStatus, ClearCameraStatus and the ServiceStatus setter notify
 * listeners asynchronously through delegate BeginInvoke. Progress entries report their own changes
 * through INotifyPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace RenviLor.SearchAgent
{
    public class StatusContainer
    {
        /// <summary>
        /// Keyed by camera name. SetCameraStatus updates an existing entry in place, so anything
        /// bound to that entry sees each change.
        /// </summary>
        public Dictionary<string, ProgressContainer> ProgressLookup { get; } = new Dictionary<string, ProgressContainer>();

        private GENERAL_STATUS _serviceStatus = GENERAL_STATUS.OK;

        public class ProgressContainer : INotifyPropertyChanged
        {
            ProgressContainer()
            {
            }
            public ProgressContainer(double progress, DateTime dateTime, string name, ulong transactionID)
            {
                Progress = progress;
                TimeStamp = dateTime;
                Name = name;
                TransactionId = transactionID;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            void OnPropertyChanged(string property)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
            }

            double _progress;
            public double Progress
            {
                get { return _progress; }
                set
                {
                    _progress = value;
                    OnPropertyChanged("Progress");
                    OnPropertyChanged("IsFinished");
                }
            }

            DateTime _timestamp;
            public DateTime TimeStamp
            {
                get { return _timestamp; }
                set
                {
                    _timestamp = value;
                    OnPropertyChanged("StringTimeStamp");
                }
            }
            public string StringTimeStamp
            {
                get
                {
                    // Converted to local time and shown as 24-hour time, for example 14:05:09.
                    return TimeStamp.ToLocalTime().ToString("HH:mm:ss");
                }
            }

            string _name;
            public string Name
            {
                get { return _name; }
                internal set
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }

            public ulong TransactionId { get; internal set; }

            public string TransactionIdString
            {
                get { return TransactionId.ToString(); }
            }

            bool IsFinished
            {
                get
                {
                    // This is an exact comparison, so only a stored Progress of 100 (a reported
                    // progress of 1.0) counts as finished.
                    return Progress == 100;
                }
            }
        }

        public enum GENERAL_STATUS
        { OK = 0,
          ERROR = 1,
          INFO = 2,
          GO = 4}

        public StatusContainer()
        {
            StatusMessage = "";
            NofSelectedCameras = 0;
            StatusState = GENERAL_STATUS.OK;
            ServiceStatus = GENERAL_STATUS.OK;
        }

        public string StatusMessage { get; private set; }
        /// <summary>
        /// Starts as null, and SetStatus is its only writer.
        /// </summary>
        public string StatusTooltip { get; private set; }

        public GENERAL_STATUS StatusState { get; private set; }
        public event Action StatusChanged;

        /// <summary>
        /// Stores all three values, then raises StatusChanged asynchronously. The call returns
        /// before handlers run, and they may run on another thread.
        /// </summary>
        public void SetStatus(string message, string tooltip,  GENERAL_STATUS state = GENERAL_STATUS.OK)
        {
            StatusState = state;
            StatusTooltip = tooltip;
            StatusMessage = message;

            StatusChanged?.BeginInvoke(null, null);
        }

        /// <summary>
        /// progress is scaled by 100, so 0.25 is stored as 25. A new name adds an entry without
        /// raising StatusChanged.
        /// </summary>
        public void SetCameraStatus(ulong transactionID, double progress, DateTime dateTime, string name)
        {
            // block empty name settings (GoTo is not available for the client)
            if(string.IsNullOrEmpty(name))
            {
                return;
            }
            // set progress value
            if (ProgressLookup.ContainsKey(name))
            {
                // This update raises PropertyChanged for Progress, IsFinished, StringTimeStamp and
                // Name. The transaction id changes without a notification.
                ProgressLookup[name].TransactionId = transactionID;
                ProgressLookup[name].Progress = progress * 100;
                ProgressLookup[name].TimeStamp = dateTime;
                ProgressLookup[name].Name = name;
            }
            else { 
                ProgressLookup.Add(name, new ProgressContainer(progress*100, dateTime, name, transactionID));
            }
        }

        public void ClearCameraStatus()
        {
            ProgressLookup.Clear();
            StatusChanged?.BeginInvoke(null, null);
        }

        public event Action ServiceStatusChanged;

        public GENERAL_STATUS ServiceStatus
        {
            get
            {
                return _serviceStatus;
            }
            set
            {
                // The event is raised on every set, even when the value does not change.
                _serviceStatus = value;

                ServiceStatusChanged?.BeginInvoke(null, null);
            }
        }

        /// <summary>
        /// The constructor sets it to zero, and no method in this class changes it.
        /// </summary>
        public int NofSelectedCameras { get; internal set; }
    }
}
