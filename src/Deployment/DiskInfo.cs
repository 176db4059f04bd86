/*
 * Holds one volume's name, size and free space as display strings and tells bound listeners about
 * each change. Each setter stores the value first and then raises PropertyChanged with its own
 * property name, so a binding reads the new value.
 */
namespace Talrelor.Deployment
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    public class DiskInfo : INotifyPropertyChanged
    {
        private string _volume;
        private string _size;
        private string _available;
        public string Volume
        {
            get
            {
                return this._volume;
            }
            set
            {
                this._volume = value;
                this.OnPropertyChanged("Volume");
            }
        }

        public string Size
        {
            get
           {
               return this._size;
            }
           set
            {
               this._size = value;
                this.OnPropertyChanged("Size");
            }
        }

        public string Available
        {
            get
            {
                return this._available;
            }
            set
            {
                this._available = value;
                this.OnPropertyChanged("Available");
            }
        }

        #region
        public event PropertyChangedEventHandler PropertyChanged;
       
        /// <summary>
        /// Raises the event even when a setter writes the same value again; with no subscribers the
        /// null check makes it do nothing.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
#endregion
    }
}
