/*
 * Serves a volume from a file: the base constructor sets defaults, then Open calls this
 * TryOpenBackend, which opens the file read-only while allowing others to write; Close disposes
 * it.
 */
using System.IO;
using System.Text;
using App.Core;

namespace App.Views
{
	public class FileDiskVolume : DiskVolume
	{
		private readonly string filePath;
		protected Stream? BackingStream;
		protected BinaryReader? ContentReader;

		public FileDiskVolume(string path, int sectorSize) : base(path, sectorSize)
		{
			filePath = path;
			this.Open();
		}

		~FileDiskVolume()
		{
			this.Close();
		}

		public override void Close()
		{
			CoreHelpers.DisposeQuietly(BackingStream);
		}

		protected override bool TryOpenBackend()
		{
			this.Close();
			BackingStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			ContentReader = new BinaryReader(BackingStream, Encoding.UTF8, true);
			return true;
		}
	}
}
