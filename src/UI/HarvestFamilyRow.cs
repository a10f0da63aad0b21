/*
 * Holds one family row for a bound list, where only IsChecked and Collection tell bound views when
 * they are set.
 */
using System.Windows;

namespace RevKit.UI {
    public sealed class HarvestFamilyRow : System.ComponentModel.INotifyPropertyChanged {
        private bool _isChecked;
        public bool IsChecked { get => _isChecked; set { _isChecked = value; OnChanged(nameof(IsChecked)); } }

        /// <summary>
        /// Setting Name or Category raises no event, so bound views keep showing the earlier value.
        /// </summary>
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";

        private string _collection = "";
        public string Collection { get => _collection; set { _collection = value; OnChanged(nameof(Collection)); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string p) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
    }
}
