/*
 * Expands name patterns containing numbered variables into every combination of their values, and
 * routes resource edits to a handler chosen by the spec string. Vars holds up to ten value lists
 * loaded from XML elements; Expand swaps each referenced %N for a one-character placeholder and
 * then substitutes every value, giving the cartesian product. RESFiles accepts
 * "path|type|name|index" specs for .res files and picks a Module1 helper by resource type.
 * Endpoints hands each spec to the first of four handlers that accepts it, and passes Commit to
 * all of them.
 */
using System;
using System.Xml;
using System.Collections.Generic;

internal class Vars : IDisposable
{
	private Int32 count;

	private List<String>[] vars = new List<String>[10];

	private List<Int32> PrepString(ref String s)
	{
		// "%%" is an escaped literal percent; parking it as a vertical tab keeps the %N search
		// from matching it, and it becomes a single % before returning.
		s = s.Replace("%%", "\v");
		Int32 i;
		String var;
		List<Int32> varInSpec = new List<Int32>(this.count);

		i = 0;
		do
		{
			// Only defined variables are replaced, so a reference to an unset index stays as
			// literal text. Only digits 0-9 are checked, so "%12" is read as %1 followed by "2".
			if (vars[i] != null)
			{
				var = "%" + i;
				if (s.Contains(var))
				{
					String s_i = new String((i == 0 ? '\n' : (Char)i), 1);
					s = s.Replace(var, s_i);
					varInSpec.Add(i);
				}
			}
		} while (++i < 10);

		s = s.Replace("\v", "%");
		return varInSpec;
	}

	// This is mostly here to avoid having to initialize the 
	// array elements after allocation
	public Vars()
	{
		Int32 i = 0;
		do
		{
			vars[i] = null;
		} while (++i < 10);
		this.count = 0;
	}

	private void Destroy()
	{
		Int32 i = 0;
		do
		{
			IDisposable disposable = vars[i] as IDisposable;
			if (disposable != null)
				disposable.Dispose();
		} while (++i < 10);
		vars = null;
	}

	public void Set(XmlElement node)
	{
		// The index must be 0-9, or the array access throws. A missing attribute gives an empty
		// string, which Convert.ToInt32 rejects. Redefining an index clears its old values, and
		// count only grows on the first definition.
		var index = Convert.ToInt32(node.GetAttribute("index"));
		if (vars[index] == null)
		{
			vars[index] = new List<String>(node.ChildNodes.Count);
			this.count++;
		}
		else
			vars[index].Clear();

		foreach (XmlElement e in node.SelectNodes("Name"))
			vars[index].Add(e.InnerText);
	}

	public List<String> Expand(String name)
	{
		List<String> strings, newStrings;
		strings = new List<String>();
		newStrings = new List<String>();

		List<Int32> varInSpec = this.PrepString(ref name);

		strings.Add(name);

		foreach (var index in varInSpec)
		{
			Char ch = index == 0 ? '\n' : (Char)index;
			String var = new String(ch, 1);
			foreach(String var_val in vars[index])
			{
				foreach (String s in strings)
				{
					newStrings.Add(s.Replace(var, var_val));
				}
			}
			Module1.Swap(ref strings, ref newStrings);
			newStrings.Clear();
		}

		return strings;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			this.Destroy();
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
}
internal partial class RESFiles : Endpoint
{
	Dictionary<String, IntPtr> resFiles;
	Dictionary<String, Boolean> edited;

	public RESFiles()
	{
		this.resFiles = new Dictionary<string, IntPtr>();
		this.edited = new Dictionary<string, Boolean>();
	}

	public virtual Boolean IsSpec(String spec)
	{
		var p = spec.Split('|');
		UInt16 id;
		// Example of an accepted spec: "x.res|T|N|1033". The first part must end in .res in any
		// case, and the last part must fit in 16 bits.
		return p.Length == 4 && UInt16.TryParse(p[3], out id) && p[0].ToLower().EndsWith(".res");
	}

	public virtual unsafe void Add(String spec, void* data, UInt32 size, Int32 overwrite)
	{
		if (!this.IsSpec(spec))
			throw new InvalidOperationException("Invalid PE file specification");
		var p = spec.Split('|');
		Rsrc* rsrc = (Rsrc*)this.GetRESFile(p[0]);

		// If no file handle comes back, the request is ignored without error.
		if (rsrc != null)
		{
			var resType = Module1.getBuiltInResourceType(p[1]);
			var resName = Module1.convertToId(p[2]);
			UInt16 index = UInt16.Parse(p[3]);
			Boolean success;
			// These are the Win32 resource type ids: 2 for bitmap, 1 and 3 for cursor and icon
			// entries, and 12 and 14 for their group directories.
			if (resType == (Char*)2)
			{
				// Bitmaps are stored without their 14-byte file header
				success = Module1.addOrReplaceResource(rsrc, (Char*)2, resName, index, (Byte*)data + 14, size - 14, overwrite);
			}
			else if (resType == (Char*)3 || resType == (Char*)1)
			{
				success = Module1.addICOIndividual(resType, resName, index, data, rsrc, overwrite);
			}
			else if (resType == (Char*)14 || resType == (Char*)12)
			{
				success = Module1.addICOGroup(resType, resName, index, data, rsrc, overwrite);
			}
			else
				success = Module1.addOrReplaceResource(rsrc, resType, resName, index, data, size, overwrite);
			// A failing helper raises an exception, so the file is not marked as edited.
			if (!success)
				throw new UnauthorizedAccessException("Could not overwrite entry");
			this.edited[p[0]] = true;
		}
	}

	public virtual unsafe void Remove(String spec)
	{
		if (!this.IsSpec(spec))
			throw new InvalidOperationException("Invalid PE file specification");
		var p = spec.Split('|');
		Rsrc* rsrc = (Rsrc*)this.GetRESFile(p[0]);
		if (rsrc != null)
		{
			var resType = Module1.getBuiltInResourceType(p[1]);
			var resName = Module1.convertToId(p[2]);
			UInt16 index = UInt16.Parse(p[3]);
			Boolean success;
			if (resType == (Char*)3 || resType == (Char*)1)
				success = Module1.deleteICOIndividual(resType, resName, index, rsrc);
			else if (resType == (Char*)14 || resType == (Char*)12)
				success = Module1.deleteICOGroup(resType, resName, index, rsrc);
			else
				success = Module1.deleteResource(rsrc, resType, resName, index);
			if (!success)
				throw new Exception("Failed to remove entry");
			this.edited[p[0]] = true;
		}
	}
}
internal class Endpoints : Endpoint
{
	/// <summary>
	/// Order matters here, because GetEndpoint returns the first endpoint whose IsSpec accepts the
	/// spec.
	/// </summary>
	Endpoint[] endpoints = { new Files(), new PEFiles(), new RESFiles(), new DummyEndpoint() };

	public Endpoint GetEndpoint(String spec)
	{
		Int32 i = 0;
		for (; i < endpoints.Length; ++i)
			if (endpoints[i].IsSpec(spec))
				return this.endpoints[i];
		return null;
	}

	public virtual Boolean IsSpec(String spec) { return this.GetEndpoint(spec) != null; }

	public virtual unsafe void Add(String spec, void* data, UInt32 size, Int32 overwrite)
	{
		this.GetEndpoint(spec).Add(spec, data, size, overwrite);
	}

	public virtual unsafe void* Get(String spec, uint* size)
	{
		return this.GetEndpoint(spec).Get(spec, size);
	}

	public virtual void Remove(String spec)
	{
		this.GetEndpoint(spec).Remove(spec);
	}

	public virtual void Commit()
	{
		Int32 i = 0;
		// Every endpoint is committed, whether or not any spec was routed to it.
		for (; i < endpoints.Length; ++i)
			endpoints[i].Commit();
	}
}
public interface Endpoint
{
	Boolean IsSpec(String spec);
	unsafe void Add(String spec, void* data, UInt32 size, Int32 overwrite);
	unsafe void* Get(String spec, uint* size);
	void Remove(String spec);
	void Commit();
}
