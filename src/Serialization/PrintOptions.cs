/*
 * Holds bindable print settings: a batch file path and name, a printer name and that printer's
 * selected index. Each setter goes through SetProperty, which raises PropertyChanged only when the
 * value changes, and Clone copies all four values into a new instance with no subscribers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Serialization
{
    [Serializable]
    public class PrintOptions : INotifyPropertyChanged, ICloneable
    {
        /// <summary>
        /// Assigns through the setters, but the new object has no PropertyChanged subscribers yet,
        /// so no handler runs during the copy.
        /// </summary>
        public object Clone()
        {
            return new PrintOptions()
            {
                BatFileName = BatFileName,
                BatFilePath = BatFilePath,
                PrinterName = PrinterName,
                PrinterNameSelectedIndex = PrinterNameSelectedIndex
            };
        }
        public string BatFilePath
        {
            get
            {
                return batFilePath;
            }
            set
            {
                SetProperty(ref batFilePath, value);
            }
        }


        public string BatFileName
        {
            get
            {
                return batFileName;
            }
            set
            {
                SetProperty(ref batFileName, value);
            }
        }


        public string PrinterName
        {
            get
            {
                return printerName;
            }
            set
            {
                SetProperty(ref printerName, value);
            }
        }

        public int PrinterNameSelectedIndex
        {
            get
            {
                return printerNameSelectedIndex;
            }
            set
            {
                SetProperty(ref printerNameSelectedIndex, value);
            }
        }

        /// <summary>
        /// Targets the generated delegate field so subscribers are left out of runtime
        /// serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        string batFilePath;
        string batFileName;
        string printerName;
        int printerNameSelectedIndex;
        /// <summary>
        /// Stores and notifies only when Object.Equals reports a difference and returns whether it
        /// did, so assigning the same printer name twice raises one event.
        /// </summary>
        bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            if (Object.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);

            return true;
        }

        // This method is called by the Set accessor of each property.  
        // The CallerMemberName attribute that is applied to the optional propertyName 
        // parameter causes the property name of the caller to be substituted as an argument.  
        protected void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
