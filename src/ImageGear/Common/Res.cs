namespace ImageGear.Common
{
	/// <summary>
	/// Resource strings of the imaging library; a name reads as itself.
	/// </summary>
	internal static class Res
	{
		public static string GetString(string name)
		{
			return name;
		}
	}
}
