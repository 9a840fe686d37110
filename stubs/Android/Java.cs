// Stand-in for the Java bindings (Java.Lang, Java.IO, Java.Nio) that the game calls.
using System;
using System.IO;

namespace Java.Lang
{
	public class Object
	{
	}

	public class Exception : System.Exception
	{
		public Exception(string message) : base(message)
		{
		}

		public void PrintStackTrace()
		{
			Console.Error.WriteLine(this);
		}
	}
}

namespace Java.IO
{
	public class File
	{
		public File(string path)
		{
			AbsolutePath = System.IO.Path.GetFullPath(path);
		}

		public string AbsolutePath { get; }
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException(string message) : base(message)
		{
		}
	}

	public class ByteArrayOutputStream
	{
		readonly MemoryStream bytes = new MemoryStream();

		public void Write(byte[] buffer, int offset, int count)
		{
			bytes.Write(buffer, offset, count);
		}

		public string ToString(string charsetName)
		{
			return System.Text.Encoding.GetEncoding(charsetName).GetString(bytes.ToArray());
		}
	}

	public class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// An open file: its path, and where its part of the file starts.
	/// </summary>
	public class FileDescriptor
	{
		public string Path { get; }
		public long Offset { get; }

		public FileDescriptor(string path, long offset)
		{
			Path = path;
			Offset = offset;
		}
	}

	public class FileReader
	{
		internal readonly TextReader reader;

		public FileReader(FileDescriptor fd)
		{
			reader = new StreamReader(fd.Path);
		}
	}

	public class BufferedReader
	{
		readonly FileReader input;

		public BufferedReader(FileReader input)
		{
			this.input = input;
		}

		public string ReadLine()
		{
			return input.reader.ReadLine();
		}

		public void Close()
		{
			input.reader.Dispose();
		}
	}
}

namespace Java.Nio
{
	public class ByteBuffer
	{
		readonly byte[] data;
		int position;

		ByteBuffer(int capacity)
		{
			data = new byte[capacity];
		}

		public static ByteBuffer Allocate(int capacity)
		{
			return new ByteBuffer(capacity);
		}

		public ByteBuffer Put(byte[] src)
		{
			// Copying past the capacity throws ArgumentException here, where Java throws
			// BufferOverflowException. The buffer keeps no limit apart from its capacity.
			Array.Copy(src, 0, data, position, src.Length);
			position += src.Length;
			return this;
		}

		public ByteBuffer Get(byte[] dst)
		{
			Array.Copy(data, position, dst, 0, dst.Length);
			position += dst.Length;
			return this;
		}

		public ByteBuffer Rewind()
		{
			position = 0;
			return this;
		}
	}
}
