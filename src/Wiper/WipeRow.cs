/*
 * Holds one drive's wipe status for display, as text fields plus two integer counters, and raises
 * PropertyChanged with the property's name whenever most properties are set, so that a bound view
 * can refresh that value.
 */
using System;
using System.ComponentModel;

namespace Wiper {
    public sealed class WipeRow : INotifyPropertyChanged, IDisposable {
        /// <summary>
        /// All progress values except the pass and error counts are kept as text, so callers format
        /// them before assigning.
        /// </summary>
        private string _model, _serial, _operation, _currentLba, _speed, _time, _percent, _message;
        private int _pass, _bad;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Key raises no change event, so changes made to it after binding do not reach a bound
        /// view.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Each notifying setter raises the event even when the new value equals the old one.
        /// </summary>
        public string Model { get => _model; set { _model = value; OnChanged(nameof(Model)); } }
        public string Serial { get => _serial; set { _serial = value; OnChanged(nameof(Serial)); } }
        public string Operation { get => _operation; set { _operation = value; OnChanged(nameof(Operation)); } }
        public string CurrentLBA { get => _currentLba; set { _currentLba = value; OnChanged(nameof(CurrentLBA)); } }
        public string Speed { get => _speed; set { _speed = value; OnChanged(nameof(Speed)); } }
        public int Pass { get => _pass; set { _pass = value; OnChanged(nameof(Pass)); } }
        public string TimeElapsed { get => _time; set { _time = value; OnChanged(nameof(TimeElapsed)); } }
        public string Percent { get => _percent; set { _percent = value; OnChanged(nameof(Percent)); } }
        /// <summary>
        /// Grids that read component-model metadata show this text as the column header instead of
        /// the property name.
        /// </summary>
        [DisplayName("Writting Errors")]
        public int BadSectors { get => _bad; set { _bad = value; OnChanged(nameof(BadSectors)); } }
        public string Message { get => _message; set { _message = value; OnChanged(nameof(Message)); } }
        /// <summary>
        /// With no subscribers, the null-conditional call skips the event, and the setter only
        /// stores the value.
        /// </summary>
        private void OnChanged(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
        private bool disposedValue;
        private void Dispose(bool disposing) {
            if (!disposedValue) disposedValue = true;
        }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
