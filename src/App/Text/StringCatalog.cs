namespace App.Text
{
	/// <summary>
	/// Stands where the component's own hidden strings are kept; each id reads as a neutral
	/// placeholder made of this class's name and the id in hex.
	/// </summary>
	internal static class StringCatalog
	{
		public static string GetString(int id)
		{
			return "StringCatalog_" + id.ToString("x8");
		}
	}
}
