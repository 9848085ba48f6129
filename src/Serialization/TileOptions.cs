/*
 * Serializable, change-notifying tile settings that hold a percentage and a position in two linked
 * forms. One is the text Localization, the other a numeric PositionSelectedIndex mapped 0
 * BottomLeft, 1 BottomRight, 2 TopLeft, 3 TopRight, 4 Hidden. Setting the index rewrites the text,
 * and setPositionRight maps the text back to the index. The index field is not serialized, so
 * after deserialization only the text survives until setPositionRight rebuilds the index.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace Serialization
{
    [Serializable]
    public class TileOptions : INotifyPropertyChanged, ICloneable
    {
        /// <summary>
        /// Keeps subscribed handlers out of the serialized data.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setting PositionSelectedIndex in the initializer always runs setLocalizationRight, which
        /// overwrites the copied Localization from the index. A source with Localization "TopRight"
        /// but index 0 clones as "BottomLeft".
        /// </summary>
        public Object Clone()
        {
            return new TileOptions()
            {
                Localization = this.Localization,
                Percentage = this.Percentage,
                PositionSelectedIndex = this.PositionSelectedIndex
            };
        }

        private int percentage;
        public int Percentage
        {
            get => percentage;
            set => SetProperty(ref percentage, value);
        }

        private string localization;
        public string Localization
        {
            get => localization;
            set => SetProperty(ref localization, value);
        }

        public void setPositionRight()
        {
            // Writes the field directly, so no PropertyChanged is raised for the index and
            // setLocalizationRight is not triggered. An unrecognised string leaves the index
            // unchanged.
            if (Localization != null)
            {
                if (Localization.Equals("BottomLeft"))
                    positionSelectedIndex =0;

                if (Localization.Equals("BottomRight"))
                    positionSelectedIndex = 1;

                if (Localization.Equals("TopLeft"))
                    positionSelectedIndex = 2;

                if (Localization.Equals("TopRight"))
                    positionSelectedIndex = 3;

                if (Localization.Equals("Hidden"))
                    positionSelectedIndex = 4;
            }
            else
            {
                Localization = "BottomLeft"; positionSelectedIndex = 0;
            }
        }
        public void setLocalizationRight()
        {
            // An index outside 0–4 leaves Localization as it was.
            switch (positionSelectedIndex)
            {
                case 0:
                    Localization = "BottomLeft";
                    // Raises the notification again even when the setter found the value unchanged
                    // and stayed silent.
                    OnPropertyChanged("Localization");
                    break;
                case 1:
                    Localization = "BottomRight";
                    OnPropertyChanged("Localization");
                    break;
                case 2:
                    Localization = "TopLeft";
                    OnPropertyChanged("Localization");
                    break;
                case 3:
                    Localization = "TopRight";
                    OnPropertyChanged("Localization");
                    break;
                case 4:
                    Localization = "Hidden";
                    OnPropertyChanged("Localization");
                    break;
            }
        }

        [NonSerialized]
        private int positionSelectedIndex;
        public int PositionSelectedIndex
        {
            get => positionSelectedIndex;
            set {
                SetProperty(ref positionSelectedIndex, value);
                setLocalizationRight();
            }
        }

        private bool SetProperty<T>(ref T storage,
                                    T value,
                                    [CallerMemberName] string propertyName = null)
        {
            // The static Equals handles null on either side; an unchanged value raises no event
            // and returns false.
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
