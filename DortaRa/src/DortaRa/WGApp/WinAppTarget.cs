using System.Diagnostics;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;
using File = System.IO.File;
using Path = System.IO.Path;

namespace DortaRa.WGApp;

[SerializationTypeId( "WinAppTarget" )]
public class WinAppTarget : AppTarget
{
	private WinAppTarget( string path )
	{
		Path.Value = path;
	}

	public WinAppTarget( Guid id, RxProp<string> name, RxList<GestureIntent> intents, RxList<TriggerDef> triggers,
		string path ) : base( id, name, intents, triggers )
	{
		Path.Value = path;
	}

	public RxProp<string> Path { get; } = new();

	public override void CopyProps( AppTarget from )
	{
		if( from is WinAppTarget src )
		{
			Path.Value = src.Path.Value;

			// A null name on the source never overwrites the current name.
			if( src.Name.Value != null )
				Name.Value = src.Name.Value;
		}
	}

	/// <summary>
	/// Picks a display name in order: the text after the last '-', then the file description, then
	/// the file name, with a trailing ".exe" removed. For example, "Doc - Notepad" gives "Notepad".
	/// A rooted path drops the given name, so "C:\x\foo.exe" with "Doc - Foo" gives its file
	/// description, or "foo" for a missing file.
	/// </summary>
	public static string FindBestName( string path, string name )
	{
		// 分隔 -
		if( System.IO.Path.IsPathRooted( path ) ) // name is dirname or sth
			name = "";
		else if( name.SplitAtLastIndexOf( '-', out _, out var last ) >= 0 )
			name = last.Trim().ToString();


		if( string.IsNullOrEmpty( name ) && File.Exists( path ) )
			name = FileVersionInfo.GetVersionInfo( path ).FileDescription;

		if( string.IsNullOrEmpty( name ) )
			name = System.IO.Path.GetFileName( path ) ?? "";

		if( name.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) )
			name = name.Substring( 0, name.Length - ".exe".Length );

		return name;
	}

	public static WinAppTarget FromPath( string path, string name = "" )
	{
		name = FindBestName( path, name );

		return new WinAppTarget( path ) { Name = { Value = name } };
	}

	/// <summary>
	/// Two targets are equal when their paths match exactly; the name and other properties are
	/// ignored.
	/// </summary>
	public override bool Equals( object obj )
	{
		return obj is WinAppTarget w && w.Path.Value == Path.Value;
	}
}
