using System;
using System.Windows;
using System.Windows.Controls;

namespace CanopyBackup
{
	public partial class VersionHistory : Window
	{
		string _ProductName;
		Azotus.ChangeHistory _ChgHist;
		public VersionHistory(String ProductName, Azotus.ChangeHistory VersionHistory)
		{
			InitializeComponent();
			_ProductName = ProductName;
			_ChgHist = VersionHistory;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			String s = ""; ;
			this.Title = _ProductName + " Version History";
			foreach (Azotus.ChangeHistory.ChangeDetails z in _ChgHist.lstModHist)
			{
				// Each entry is prefixed with a newline, so the text starts with a blank line.
				tbxVersionHistory.Text += Environment.NewLine + z.ToString();
				s = z.VRM;
			}
			// s ends up as the VRM of the last entry in lstModHist, so the heading shows the
			// latest version only if that list is in ascending order; with an empty list it shows
			// the bare name.
			lblTitle.Content = _ProductName + s;
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
