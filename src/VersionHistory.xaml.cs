using System;
using System.Windows;
using System.Windows.Controls;

namespace CanopyBackup
{
	public partial class VersionHistory : Window
	{
		string _ProductName;
		Azotus.ChangeHistory _ChgHist;
		public VersionHistory(String ProductName, Azotus.ChangeHistory changeHistory)
		{
			InitializeComponent();
			_ProductName = ProductName;
			_ChgHist = changeHistory;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			String latestVrm = "";
			this.Title = _ProductName + " Version History";
			foreach (Azotus.ChangeHistory.ChangeDetails change in _ChgHist.lstModHist)
			{
				// Each entry is prefixed with a newline, so the text starts with a blank line.
				tbxVersionHistory.Text += Environment.NewLine + change.ToString();
				latestVrm = change.VRM;
			}
			// latestVrm ends up as the VRM of the last entry in lstModHist, so the heading shows the
			// latest version only if that list is in ascending order; with an empty list it shows
			// the bare name.
			lblTitle.Content = _ProductName + latestVrm;
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
