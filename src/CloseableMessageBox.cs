using System.Windows;
using System.Windows.Controls;

namespace UISetup.Bootstrapper
{
    /// <summary>
    /// A modal Yes/No question that, unlike MessageBox, can be closed by the program.
    /// </summary>
    public class CloseableMessageBox
    {
        #region Members

        private readonly Window owner;

        private Window box;

        #endregion

        #region Constructor

        public CloseableMessageBox(Window owner)
        {
            this.owner = owner;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Shows the question owned by the owner window and returns Yes or No. Closed any other
        /// way, it answers No.
        /// </summary>
        public MessageBoxResult Show(string message, string caption)
        {
            Button yesButton = new Button { Content = "Yes", Width = 75, IsDefault = true };
            yesButton.Click += (sender, e) => box.DialogResult = true;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(yesButton);
            buttons.Children.Add(new Button { Content = "No", Width = 75, Margin = new Thickness(6, 0, 0, 0), IsCancel = true });
            StackPanel content = new StackPanel { Margin = new Thickness(12) };
            content.Children.Add(new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 12) });
            content.Children.Add(buttons);

            box = new Window
            {
                Title = caption,
                Owner = owner,
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            bool? answer = box.ShowDialog();
            box = null;
            return (answer == true) ? MessageBoxResult.Yes : MessageBoxResult.No;
        }

        /// <summary>
        /// Closes the question if it is open. Callable from any thread.
        /// </summary>
        public void Close()
        {
            owner.Dispatcher.Invoke(() =>
            {
                if (box != null)
                {
                    box.Close();
                }
            });
        }

        #endregion
    }
}
