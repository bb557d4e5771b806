/*
 * Lists named input-format kinds, from integers and letters to FTP, HTTP and paths.
 */
namespace QualaZo.Common.Utilities.RegexUtilities
{
	public enum RegexType
	{
		None,
		NonNegativeInt,
		Int,
		LettersOnly,
		TimeFormat,
		Ftp,
		Http,
		FolderPath,
		FilePath
	}
}
