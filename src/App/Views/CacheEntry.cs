/*
 * Wraps one object id as a row of the entry grid and reads that object's header through the
 * scanner only when a column first asks for it, keeping the result for later reads.
 */
using FileSystems;
using Views;
using Strings = AppResources.Strings;

namespace App.Views;
public class CacheEntry
{
	private readonly long id;
	private readonly ApfsScanner scanner;
	private ObjectHeader? header;
	public CacheEntry(long id, ApfsScanner scanner)
	{
		this.id = id;
		this.scanner = scanner;
	}
	public long GetId() => id;
	// The names that the grid's columns of MainView.axaml bind.
	public long Index => GetId();
	public string Type => GetTitle();
	public string Oid => GetLabel();
	/// <summary>
	/// If the read throws, the field stays null, so the next access tries the scanner again.
	/// </summary>
	private ObjectHeader? Header
	{
		get
		{
			if (header == null)
			{
				try
				{
					header = scanner.ReadObject(id);
				}
				catch { }
			}
			return header;
		}
	}
	public string GetTitle()
	{
		var info = Header;
		return info?.ObjectType.ToString() ?? Strings.l();
	}
	public string GetLabel()
	{
		if (Header == null) return Strings.l();
		return Strings.bY() + Header.ObjectId.ToString(Strings.ae());
	}
}
