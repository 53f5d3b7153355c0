using System.Collections.Generic;
using System.IO;
using System.Linq;
using common.folders;
using Newtonsoft.Json;

namespace common.album
{
	// a user album: whole folders (their pictures, as they are now) or a list of pictures
	[JsonObject( MemberSerialization.OptIn )]
	public class album
	{
		[JsonProperty] public string name { get; private set; }
		[JsonProperty] private List<string> folders_ = new List<string>();
		[JsonProperty] private List<string> files_ = new List<string>();

		public static album from_folders( string name, List<string> folders ) => new album { name = name, folders_ = folders.ToList() };

		public static album from_files( string name, IEnumerable<string> files ) => new album { name = name, files_ = files.ToList() };

		// the album's pictures that still exist
		public IReadOnlyList<string> valid_files =>
			folders_.Where( Directory.Exists ).SelectMany( f => Directory.EnumerateFiles( f ).Where( picture_folder_node.is_picture ).OrderBy( p => p ) )
				.Concat( files_.Where( File.Exists ) ).ToList();
	}
}
