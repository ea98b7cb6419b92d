/*
 * Describes one recording: its name, length and size, in a form XmlSerializer can store. Duration
 * is excluded from XML and stored through DurationString instead, so a recording of 75.3 s is
 * written as "00:01:15.3". Only a change to Name raises PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.Xml;

namespace FunnyRecorder
{
    public class RecordItem : INotifyPropertyChanged
    {
        private string name;

        private TimeSpan duration;

        private Int32 size;

        #region Public Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Properties

        public String Name
        {
            get { return name; }
            set
            {
                name = value;
                NotifyPropertyChanged("Name");
            }
        }

        [XmlIgnore]
        public TimeSpan Duration
        {
            get => duration;
            set => duration = value;
        }

        [XmlElement("Duration")]
        public string DurationString
        {
            get => duration.ToString(@"hh\:mm\:ss\.f");
            // TimeSpan.Parse reads the "hh:mm:ss.f" text written by the getter. Any precision
            // finer than tenths of a second is lost on a save and load round trip.
            set => duration = TimeSpan.Parse(value);
        }

        [XmlIgnore]
        public string DurationUI => duration.ToString(@"mm\:ss\.f");

        public int Size { get => size; set => size = value; }

        #endregion

        #region Methods

        private void NotifyPropertyChanged(String property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        #endregion
    }
}
