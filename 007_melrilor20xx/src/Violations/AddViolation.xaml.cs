/*
 * Code-behind for the violation dialog: Cancel closes it with a false result, and Save sets a true
 * result, runs the view model's SaveCommand when the DataContext is an AddViolationViewModel, then
 * closes.
 */
using System.Windows;

namespace melrilor20xx.Violations
{
    public partial class AddViolation : MahApps.Metro.Controls.MetroWindow
    {
        public AddViolation()
        {
            InitializeComponent();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            var vm = DataContext as AddViolationViewModel;
            vm?.SaveCommand.Execute(null);
            Close();
        }
    }
}
