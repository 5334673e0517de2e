/*
 * Builds the setup window from embedded resources and wires its buttons to the MainViewModel held
 * in DataContext. Both Cancel and the window's own close button go through OnClosing, so the view
 * model alone decides whether the window may close.
 */
using System;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UISetup.Bootstrapper
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
            // The header resource is saved as PNG into the stream; the icon below passes its own
            // Save method, so it keeps the resource's own format.
            HeaderImage.Source = ToImageSource(stream => Properties.Resources.DALLEREX_Solution_Connector_Header.Save(stream, ImageFormat.Png));
            Icon = ToImageSource(Properties.Resources.VSC_Icon.Save);
        }

        private MainViewModel ViewModel
        {
            get { return (MainViewModel)DataContext; }
        }

        private void OnActionClick(object sender, RoutedEventArgs e)
        {
            ViewModel.StartAction();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The Cancel button and the window's close button both come here: while the action runs,
        /// the window stays open.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = !ViewModel.Cancel();
        }

        private static ImageSource ToImageSource(Action<Stream> save)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                save(stream);
                // Saving leaves the position at the end, so the stream must be rewound or
                // BitmapFrame would read nothing.
                stream.Position = 0;
                // OnLoad decodes the whole image now, so the frame stays valid after the using
                // block disposes the stream.
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}
