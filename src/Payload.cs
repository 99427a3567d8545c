/*
 * Stores a block of bytes after an executable image and finds it again from the file's end. Append
 * writes the exe bytes, then the content, then a 4-byte length and the 8-byte marker. Read checks
 * the marker on a file on disk and returns the content, and StripFrom removes that trailer from an
 * in-memory image so the plain executable can be wrapped again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Ixlaren {
	// 실행 파일 뒤에 붙는 본체. 끝의 12바이트(길이 4 + 도장 8)로 찾는다
	public static class Payload {
		private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RIMOBK01");
		public static readonly string ExePath = Process.GetCurrentProcess().MainModule.FileName;

		public static byte[] Read(string file) {
			try {
				using(var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
					if(fs.Length < 12 + Magic.Length) return null;
					var tail = new byte[12];
					fs.Seek(-12, SeekOrigin.End); fs.Read(tail, 0, 12);
					for(int i = 0; i < 8; i++) if(tail[4 + i] != Magic[i]) return null;
					int len = BitConverter.ToInt32(tail, 0);
					// The length is rejected if it is zero or negative, above 4 MiB, or larger
					// than the bytes that come before the 12-byte trailer.
					if(len <= 0 || len > 4 * 1024 * 1024 || len > fs.Length - 12) return null;
					var data = new byte[len];
					fs.Seek(-12 - len, SeekOrigin.End); fs.Read(data, 0, len);
					return data;
				}
			} catch { return null; }
		}

		public static byte[] Append(byte[] exe, byte[] content) {
			var output = new byte[exe.Length + content.Length + 12];
			Buffer.BlockCopy(exe, 0, output, 0, exe.Length);
			Buffer.BlockCopy(content, 0, output, exe.Length, content.Length);
			// BitConverter uses the machine's byte order, which is the same order Read and
			// StripFrom use to read it back.
			Buffer.BlockCopy(BitConverter.GetBytes(content.Length), 0, output, exe.Length + content.Length, 4);
			Buffer.BlockCopy(Magic, 0, output, exe.Length + content.Length + 4, 8);
			return output;
		}

		public static byte[] StripFrom(byte[] file) { // 도장 구간을 떼어낸 원본. 도장이 없으면 같은 것을 돌려준다
			if(file.Length < 12) return file;
			for(int i = 0; i < 8; i++) if(file[file.Length - 8 + i] != Magic[i]) return file;
			int len = BitConverter.ToInt32(file, file.Length - 12);
			if(len <= 0 || len > file.Length - 12) return file;
			var data = new byte[file.Length - 12 - len];
			Buffer.BlockCopy(file, 0, data, 0, data.Length);
			return data;
		}
	}
}
