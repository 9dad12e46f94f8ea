/*
 * Draws a star whose mask element is shifted right by Value times the star's width. The size comes
 * from the constructor or from StarSize. Both size gdStar and mask as a square and clip gdStar to
 * that square, so the shifted mask is cut off at the star's edge. The control is its own
 * DataContext and announces changes to Value, Minimum and Maximum through INotifyPropertyChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace LANDAVEL.Controls
{
    public partial class StarControl : UserControl, INotifyPropertyChanged
    {
        int STAR_SIZE = 0;

        /// <summary>
        /// XAML needs a parameterless constructor, and a constructor with only optional parameters
        /// does not count, so this one passes the default size 17.
        /// </summary>
        public StarControl() : this(17) { }

        public StarControl(int Size = 17)
        {
            this.DataContext = this;
            InitializeComponent();

            STAR_SIZE = Size;

            gdStar.Width = STAR_SIZE;
            gdStar.Height = STAR_SIZE;

            gdStar.Clip = new RectangleGeometry { Rect = new Rect(0, 0, STAR_SIZE, STAR_SIZE) };

            mask.Width = STAR_SIZE;
            mask.Height = STAR_SIZE;
        }

        public int StarSize
        {
            get { return STAR_SIZE; }
            set
            {
                STAR_SIZE = value;
                // Resizes and reclips the same way as the constructor, then reapplies the mask
                // offset for the new width.
                gdStar.Width = gdStar.Height = mask.Width = mask.Height = value;
                gdStar.Clip = new RectangleGeometry { Rect = new Rect(0, 0, value, value) };
                UpdateValue(_value);
            }
        }

        private double _value;
        public double Value
        {
            get { return _value; }
            set
            {
                // Only a real change moves the mask and raises PropertyChanged.
                if (_value != value)
                {
                    _value = value;
                    UpdateValue(_value);
                    OnPropertyChanged("Value");
                }
            }
        }

        private double _max;
        public double Maximum
        {
            get { return _max; }
            set
            {
                if (_max != value)
                {
                    _max = value;
                    OnPropertyChanged("Maximum");
                }
            }
        }

        private double _min;
        public double Minimum
        {
            get { return _min; }
            set
            {
                if (_min != value)
                {
                    _min = value;
                    OnPropertyChanged("Minimum");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propChanged)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propChanged));
            }
        }

        private void UpdateValue(double _val)
        {
            // Reads the Value property and truncates to whole pixels: Value 0.5 at size 17 gives
            // (int)8.5 = 8, and Value 1 gives 17. Minimum and Maximum do not enter the offset, so
            // Value acts as a fraction of the width.
            int margin = (int)(Value * STAR_SIZE);

            mask.Margin = new Thickness(margin, 0, 0, 0);
        }
    }
}
