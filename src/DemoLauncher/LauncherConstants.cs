/*
 * Shared file names, temp folder name and web link used to unpack and start the demo.
 */
namespace SolbeFen;

public static class LauncherConstants
{
  public const string NfoFilename = "bb25-convivus.nfo";
  public const string WebUrl = "https://www.facebook.com/ValdeZa";
  public const string DataFile = "chucky.bb";
  public const string UnpackFolder = "Chucky";
  public const string ExeName = "demo.dat";
}
