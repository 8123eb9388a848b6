namespace CanopyBackup
{
	public partial class App : System.Windows.Application
	{
	}
}
