/*
 * Application lifecycle calls that each only log a notice; SetExecutablePath also replaces the
 * static ExecutablePath, which starts as "/".
 */
using System.Linq.Expressions;
using Gardalia.Common;
using Gardalia.Mac;

public class Application
{
  public Application ()
  {
  }

  public static void Exit()
  {
    Logging.LogNormal("Application.Exit() unimplemented");
  }

	public static void SetExecutablePath()
	{
		Logging.LogNormal("Application.SetExecutablePath() unimplemented");
		ExecutablePath = "/path/to/application/exe";
	}

	public static string ExecutablePath = "/";

  public void Run()
  {
    Logging.LogNormal("Application.Run() unimplemented");
  }
}
