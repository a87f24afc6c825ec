/*
 * Runs a batch described by an XML file. Var elements set substitutions, and each Copy or Remove
 * element is expanded into one or more specs. Each spec is then handled by an endpoint that reads,
 * writes or deletes either a plain file or one resource inside a PE image, given as
 * path|type|name|lang. A PE image's resource tree is loaded once and kept behind a GCHandle that
 * is passed around as Rsrc*. The tree is edited in memory and written back on Commit. Module1's
 * helpers look up, insert and prune entries in that tree and rebuild icon and cursor groups from
 * .ico or .cur data.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Runtime.InteropServices;
using AsmResolver;
using AsmResolver.PE;
using AsmResolver.PE.Builder;
using AsmResolver.PE.Win32Resources;

// A Rsrc* is the GCHandle of a root ResourceDirectory
internal struct Rsrc { }

internal static unsafe class Module1
{
	public const Int32 OVERWRITE_ALWAYS = 0, OVERWRITE_NEVER = 1, OVERWRITE_ONLY = 2;

	public static Int32 Main(String[] args)
	{
		if (args.Length == 0)
		{
			Console.WriteLine("Usage: BatchResourceUpdater batch.xml");
			return 1;
		}
		var doc = new XmlDocument();
		doc.Load(args[0]);
		var vars = new Vars();
		var endpoints = new Endpoints();
		foreach (XmlElement e in doc.DocumentElement.SelectNodes("*"))
			if (e.Name == "Var")
				vars.Set(e);
			else foreach (var s in vars.Expand(e.GetAttribute("from") + (e.Name == "Copy" ? "\0" + e.GetAttribute("to") : "")))
				try
				{
					// Copy joins from and to with a NUL so that both are expanded together, and
					// the split separates them again. For Remove, p has a single element.
					var p = s.Split('\0');
					var o = e.GetAttribute("overwrite");
					UInt32 size;
					// Elements other than Var, Remove and Copy are expanded but do nothing.
					if (e.Name == "Remove")
						endpoints.Remove(p[0]);
					else if (e.Name == "Copy")
						endpoints.Add(p[1], endpoints.Get(p[0], &size), size, o == "no" ? OVERWRITE_NEVER : o == "only" ? OVERWRITE_ONLY : OVERWRITE_ALWAYS);
				}
				catch (Exception ex)
				{
					// A failure affects only this expanded spec; the loop goes on and Commit still
					// runs.
					Console.Error.WriteLine(s.Replace("\0", " -> ") + ": " + ex.Message);
				}
		endpoints.Commit();
		return 0;
	}

	public static void Swap<T>(ref T a, ref T b) { var t = a; a = b; b = t; }

	/// <summary>
	/// ALWAYS saves unconditionally, ONLY saves only when the target exists, and NEVER saves only
	/// when it is missing; for example, exists=true with NEVER gives true==false, which is false.
	/// </summary>
	public static Boolean shouldSave(Boolean exists, Int32 overwrite) { return overwrite == OVERWRITE_ALWAYS || exists == (overwrite == OVERWRITE_ONLY); }

	/// <summary>
	/// "#14" or "14" becomes the integer ID 14 carried in the pointer value itself. Any other text
	/// is copied into unmanaged UTF-16 memory.
	/// </summary>
	public static Char* convertToId(String s) { return UInt16.TryParse(s.TrimStart('#'), out var id) ? (Char*)id : (Char*)Marshal.StringToHGlobalUni(s); }

	/// <summary>
	/// Type names such as "group icon" match ResourceType case-insensitively once spaces are
	/// removed. A number that parses but is not a defined member fails IsDefined and goes to
	/// convertToId.
	/// </summary>
	public static Char* getBuiltInResourceType(String s) { return Enum.TryParse(s.Replace(" ", ""), true, out ResourceType type) && Enum.IsDefined(type) ? (Char*)(UInt32)type : convertToId(s); }

	/// <summary>
	/// Returns an unmanaged copy and reports its length through size.
	/// </summary>
	public static void* copyToHGlobal(Byte[] bytes, UInt32* size)
	{
		*size = (UInt32)bytes.Length;
		var p = Marshal.AllocHGlobal(bytes.Length);
		Marshal.Copy(bytes, 0, p, bytes.Length);
		return (void*)p;
	}

	public static ResourceDirectory getRoot(Rsrc* rsrc) { return (ResourceDirectory)GCHandle.FromIntPtr((IntPtr)rsrc).Target; }

	// Names, then numbers, in order, as Windows searches them
	static String getKey(IResourceEntry e) { return e.Name == null ? "1" + e.Id.ToString("D10") : "0" + e.Name; }

	/// <summary>
	/// Pointer values below 0x10000 are integer IDs; anything larger points to a NUL-terminated
	/// name.
	/// </summary>
	static ResourceDirectory getDirectory(ResourceDirectory dir, Char* id, Boolean create)
	{
		var d = (UInt64)id < 0x10000 ? new ResourceDirectory((UInt32)id) : new ResourceDirectory(new String(id));
		// dir is null when the parent lookup found nothing without creating it, so the lookup
		// yields null.
		var found = dir?.Entries.FirstOrDefault(e => getKey(e) == getKey(d));
		if (found == null && create)
			dir.Entries.Insert(dir.Entries.Count(e => String.CompareOrdinal(getKey(e), getKey(d)) < 0), d);
		return (ResourceDirectory)found ?? (create ? d : null);
	}

	static ResourceDirectory getNameDirectory(Rsrc* rsrc, Char* type, Char* name, Boolean create) { return getDirectory(getDirectory(getRoot(rsrc), type, create), name, create); }

	public static Byte[] getResource(Rsrc* rsrc, Char* type, Char* name, UInt16 lang)
	{
		var d = getNameDirectory(rsrc, type, name, false);
		// Returns null when the type, name or language level is missing.
		return d != null && d.TryGetData(lang, out var data) ? data.CreateReader().ReadToEnd() : null;
	}

	static Boolean putResource(Rsrc* rsrc, Char* type, Char* name, UInt16 lang, Byte[] bytes, Int32 overwrite)
	{
		// Existence is checked before getNameDirectory creates levels, so a refused write adds no
		// empty directories.
		if (!shouldSave(getResource(rsrc, type, name, lang) != null, overwrite))
			return false;
		getNameDirectory(rsrc, type, name, true).InsertOrReplaceEntry(new ResourceData(lang, new DataSegment(bytes)));
		return true;
	}

	public static Boolean addOrReplaceResource(Rsrc* rsrc, Char* type, Char* name, UInt16 lang, void* data, UInt32 size, Int32 overwrite)
	{
		return putResource(rsrc, type, name, lang, new Span<Byte>(data, (Int32)size).ToArray(), overwrite);
	}

	public static Boolean deleteResource(Rsrc* rsrc, Char* type, Char* name, UInt16 lang)
	{
		var d = getNameDirectory(rsrc, type, name, false);
		if (d == null || !d.RemoveEntry(lang))
			return false;
		// Removes directories left empty, moving upward, first the name directory and then the
		// type directory, and stops at a directory that has no parent.
		for (var parent = d.ParentDirectory; parent != null && d.Entries.Count == 0; d = parent, parent = d.ParentDirectory)
			parent.Entries.Remove(d);
		return true;
	}

	static Byte[] getICOImage(Byte* f, Byte* e, Boolean cursor)
	{
		// e points at a 16-byte directory entry; bytes 8 to 11 hold the image size and bytes 12 to
		// 15 hold its offset in the file.
		var image = new Span<Byte>(f + *(UInt32*)(e + 12), *(Int32*)(e + 8));
		// A cursor image is prefixed with the entry's hotspot words, taken from bytes 4 to 7.
		return cursor ? [.. new Span<Byte>(e + 4, 4), .. image] : image.ToArray();
	}

	public static Boolean addICOIndividual(Char* type, Char* name, UInt16 lang, void* data, Rsrc* rsrc, Int32 overwrite)
	{
		// Type 1 is a cursor. Only the first entry of the file is stored.
		return putResource(rsrc, type, name, lang, getICOImage((Byte*)data, (Byte*)data + 6, type == (Char*)1), overwrite);
	}

	public static Boolean addICOGroup(Char* type, Char* name, UInt16 lang, void* data, Rsrc* rsrc, Int32 overwrite)
	{
		if (!shouldSave(getResource(rsrc, type, name, lang) != null, overwrite))
			return false;
		deleteICOGroup(type, name, lang, rsrc);
		var f = (Byte*)data;
		var cursor = type == (Char*)12;
		// Group types 12 and 14 map to image types 1 and 3.
		var imageType = (Char*)((UInt64)type - 11);
		var images = getDirectory(getRoot(rsrc), imageType, true).Entries;
		// Numeric IDs sort last in ascending order, so new images continue after the highest one;
		// for example, existing IDs 1 to 5 give 6, 7 and so on.
		var id = (images.LastOrDefault()?.Id ?? 0) + 1;
		// The group holds a 6-byte header plus 14 bytes per image, and the image count is read
		// from offset 4 of the file.
		var group = new Byte[6 + 14 * *(UInt16*)(f + 4)];
		new Span<Byte>(f, 6).CopyTo(group);
		fixed (Byte* g0 = group)
			for (Byte* e = f + 6, g = g0 + 6; g < g0 + group.Length; e += 16, g += 14, ++id)
			{
				var image = getICOImage(f, e, cursor);
				// A cursor's entry: WORD width, height * 2, planes, bits
				*(UInt64*)g = cursor ? e[0] | (UInt64)e[1] << 17 | 1UL << 32 | (UInt64)BitConverter.ToUInt16(image, 18) << 48 : *(UInt64*)e;
				*(UInt32*)(g + 8) = (UInt32)image.Length;
				*(UInt16*)(g + 12) = (UInt16)id;
				// Overwrite is forced because the check was already made and the old group was
				// deleted.
				putResource(rsrc, imageType, (Char*)id, lang, image, OVERWRITE_ALWAYS);
			}
		return putResource(rsrc, type, name, lang, group, OVERWRITE_ALWAYS);
	}

	public static Boolean deleteICOIndividual(Char* type, Char* name, UInt16 lang, Rsrc* rsrc) { return deleteResource(rsrc, type, name, lang); }

	public static Boolean deleteICOGroup(Char* type, Char* name, UInt16 lang, Rsrc* rsrc)
	{
		var group = getResource(rsrc, type, name, lang);
		// Image IDs sit at offset 12 of each 14-byte entry after the 6-byte header, which is why i
		// starts at 18. When group is null, the comparison is false and the loop does not run.
		for (var i = 18; i < group?.Length; i += 14)
			deleteResource(rsrc, (Char*)((UInt64)type - 11), (Char*)BitConverter.ToUInt16(group, i), lang);
		return deleteResource(rsrc, type, name, lang);
	}
}
internal class Files : Endpoint
{
	/// <summary>
	/// Any spec without '|' is treated as a plain path.
	/// </summary>
	public Boolean IsSpec(String spec) { return !spec.Contains('|'); }

	public unsafe void Add(String spec, void* data, UInt32 size, Int32 overwrite)
	{
		// The exception reaches Main's handler, which reports it.
		if (!Module1.shouldSave(File.Exists(spec), overwrite))
			throw new UnauthorizedAccessException("Could not overwrite file");
		File.WriteAllBytes(spec, new ReadOnlySpan<Byte>(data, (Int32)size));
	}

	public unsafe void* Get(String spec, uint* size) { return Module1.copyToHGlobal(File.ReadAllBytes(spec), size); }

	public void Remove(String spec) { File.Delete(spec); }

	public void Commit() { }
}
/// <summary>
/// Accepts every spec, but every operation fails through Remove's exception.
/// </summary>
internal class DummyEndpoint : Endpoint
{
	public Boolean IsSpec(String spec) { return true; }

	public unsafe void Add(String spec, void* data, UInt32 size, Int32 overwrite) { this.Remove(spec); }

	public unsafe void* Get(String spec, uint* size) { this.Remove(spec); return null; }

	public void Remove(String spec) { throw new InvalidOperationException("Not a file or resource name"); }

	public void Commit() { }
}
internal unsafe partial class RESFiles
{
	public void* GetRESFile(String filename)
	{
		// Each file is loaded once. The handle keeps the tree reachable while the Rsrc* pointer is
		// in use.
		if (!this.resFiles.ContainsKey(filename))
			this.resFiles[filename] = GCHandle.ToIntPtr(GCHandle.Alloc(this.Load(filename)));
		this.edited.TryAdd(filename, false);
		return (void*)this.resFiles[filename];
	}

	/// <summary>
	/// The base class cannot open files; only derived loaders can.
	/// </summary>
	protected virtual ResourceDirectory Load(String file) { throw new NotSupportedException("RES files are not supported"); }

	protected virtual void Save(String file, ResourceDirectory root) { }

	public virtual void* Get(String spec, uint* size)
	{
		if (!this.IsSpec(spec))
			throw new InvalidOperationException("Invalid PE file specification");
		var p = spec.Split('|');
		var resType = Module1.getBuiltInResourceType(p[1]);
		var data = Module1.getResource((Rsrc*)this.GetRESFile(p[0]), resType, Module1.convertToId(p[2]), UInt16.Parse(p[3])) ?? throw new Exception("Failed to get entry");
		// Type 2 is a bitmap, which is stored without a file header, so a 14-byte header is
		// rebuilt. The palette size comes from biClrUsed, or from 2^bits when that is zero and the
		// bit depth is at most 8. For an 8-bit image with a 40-byte header, the pixel offset is
		// 14+40+1024=1078.
		if (resType == (Char*)2)
		{
			var colours = BitConverter.ToInt32(data, 32);
			if (colours == 0 && data[14] <= 8)
				colours = 1 << data[14];
			data = [.. "BM"u8, .. BitConverter.GetBytes(14 + data.Length), 0, 0, 0, 0, .. BitConverter.GetBytes(14 + BitConverter.ToInt32(data, 0) + 4 * colours), .. data];
		}
		return Module1.copyToHGlobal(data, size);
	}

	public virtual void Commit()
	{
		// Only files flagged as edited are written. Clearing the caches makes later calls reload
		// from disk.
		foreach (var file in this.resFiles)
			if (this.edited[file.Key])
				this.Save(file.Key, Module1.getRoot((Rsrc*)file.Value));
		this.resFiles.Clear();
		this.edited.Clear();
	}
}
internal class PEFiles : RESFiles
{
	public override Boolean IsSpec(String spec)
	{
		var p = spec.Split('|');
		UInt16 id;
		// The language must parse as UInt16, and the extension check ignores case.
		return p.Length == 4 && UInt16.TryParse(p[3], out id) && new[] { ".exe", ".dll", ".sys", ".mui" }.Contains(Path.GetExtension(p[0]).ToLower());
	}

	/// <summary>
	/// An image with no resources starts from an empty root.
	/// </summary>
	protected override ResourceDirectory Load(String file) { return PEImage.FromFile(file).Resources ?? new ResourceDirectory(0u); }

	protected override void Save(String file, ResourceDirectory root)
	{
		// The image is re-read, its resources are replaced, and the output is built fully in
		// memory before it overwrites the path it was read from.
		var image = PEImage.FromFile(file);
		image.Resources = root;
		var stream = new MemoryStream();
		image.ToPEFile(new TemplatedPEFileBuilder()).Write(stream);
		File.WriteAllBytes(file, stream.ToArray());
	}
}
