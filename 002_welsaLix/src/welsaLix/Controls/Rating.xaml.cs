/*
 * A WPF user control that makes itself its own data context, so bindings in its markup read its
 * properties directly. RatedItem and Diameter are plain backed properties that raise
 * PropertyChanged when set. RatedValue is a dependency property, so other elements can bind to it
 * and set it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace welsaLix
{
    /// <summary>
    /// Logique d'interaction pour Rating.xaml
    /// </summary>
    public partial class Rating : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        private string strRatedItem;

        public Rating()
        {
            // Setting the data context before InitializeComponent means bindings in the markup
            // already point at this control when they are created.
            this.DataContext = this;
            InitializeComponent();
        }

        public string RatedItem
        {
            get { return strRatedItem; }
            set { strRatedItem = value; OnPropertyChanged("RatedItem"); }
        }

        public int RatedValue
        {
            get { return (int)GetValue(RatedValueProperty); } set { SetValue(RatedValueProperty, value); }
        }

        /// <summary>
        /// Writing this public field directly skips the PropertyChanged notification that the
        /// Diameter setter raises.
        /// </summary>
        public int mDiameter;
        public int Diameter
        {
            get { return mDiameter; }
            set { mDiameter = value; OnPropertyChanged("Diameter"); }
        }


        /// <summary>
        /// No metadata is given, so the default value is 0, the default for int.
        /// </summary>
        public static readonly DependencyProperty RatedValueProperty =
        DependencyProperty.Register("RatedValue", typeof(int), typeof(Rating));
    }
}
