/*
 * Reassembles screen tiles sent as numbered JPEG chunks, decodes each completed tile away from the
 * receiving thread, and acknowledges which tiles of a frame arrived. OnBinary routes chunk packets
 * (type 1) and end-of-frame packets (type 2). Chunks are grouped by frame and tile, and finished
 * tiles are recorded per frame until that frame's end packet triggers a type 3 reply. State for
 * frames more than eight behind the newest one seen is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ixlaren {
	// 화면 방송의 받는 쪽.
	public sealed class ScreenReceiver {
		private readonly Session _s;
		private readonly object _lock = new object();
		private readonly Dictionary<long, Part> _parts = new Dictionary<long, Part>();
		private readonly Dictionary<uint, HashSet<int>> _done = new Dictionary<uint, HashSet<int>>(); // 프레임 → 끝난 조각 번호
		private uint _newest;
		public long BytesReceived;
		private int _w, _h;

		public event Action<int, int> SizeChanged;
		public event Action<int, int, int, int, byte[]> TileDecoded; // x, y, w, h, BGRA32
		public event Action FrameDone;

		public ScreenReceiver(Session s) { _s = s; }

		public void OnBinary(byte[] p) {
			if(p.Length < 1) return;
			BytesReceived += p.Length;
			if(p[0] == 1 && p.Length >= ScreenSender.ChunkHeader) OnChunk(p);
			else if(p[0] == 2 && p.Length >= 11) OnFrameEnd(p);
		}

		private void OnChunk(byte[] p) {
			uint frame = BitConverter.ToUInt32(p, 1);
			// Header layout, little-endian: frame at 1, tile id at 5, tile x/y/w/h at 7 to 13,
			// chunk index at 15, chunk count at 17, screen width and height at 19 and 21.
			int tile = BitConverter.ToUInt16(p, 5), idx = BitConverter.ToUInt16(p, 15), count = BitConverter.ToUInt16(p, 17);
			if(count == 0 || idx >= count) return;
			EnsureSize(BitConverter.ToUInt16(p, 19), BitConverter.ToUInt16(p, 21));

			// The frame goes in the upper bits and the tile id in the low 16 bits: frame 5, tile 3
			// gives 0x50003.
			long key = ((long)frame << 16) | (ushort)tile;
			byte[] jpg = null;
			Part part;
			lock(_lock) {
				// With _newest at 20, frame 11 (11 + 8 = 19, below 20) is dropped, while frame 12
				// (sum 20) is kept.
				if(unchecked(frame + 8) < _newest) return; // 너무 늦은 조각
				if(frame > _newest) { _newest = frame; Cleanup(); }

				if(!_parts.TryGetValue(key, out part)) {
					part = new Part {
						X = BitConverter.ToUInt16(p, 7), Y = BitConverter.ToUInt16(p, 9),
						W = BitConverter.ToUInt16(p, 11), H = BitConverter.ToUInt16(p, 13),
						Count = count, Chunks = new byte[count][]
					};
					_parts[key] = part;
				}
				// A repeated chunk is ignored, so Got counts each index only once.
				if(part.Chunks[idx] != null) return;
				var data = new byte[p.Length - ScreenSender.ChunkHeader];
				Buffer.BlockCopy(p, ScreenSender.ChunkHeader, data, 0, data.Length);
				part.Chunks[idx] = data;
				part.Got++;
				if(part.Got == part.Count) {
					// Chunks are joined in index order, not in arrival order.
					jpg = part.Chunks.SelectMany(c => c).ToArray();
					_parts.Remove(key);
					HashSet<int> set;
					if(!_done.TryGetValue(frame, out set)) _done[frame] = set = new HashSet<int>();
					set.Add(tile);
				}
			}
			if(jpg != null) {
				int x = part.X, y = part.Y, w = part.W, h = part.H;
				// The tile fields are copied into locals before Task.Run, so decoding runs outside
				// the lock.
				Task.Run(() => Decode(x, y, w, h, jpg));
			}
		}

		private void OnFrameEnd(byte[] p) {
			uint frame = BitConverter.ToUInt32(p, 1);
			EnsureSize(BitConverter.ToUInt16(p, 5), BitConverter.ToUInt16(p, 7));
			List<int> done;
			lock(_lock) {
				HashSet<int> set;
				done = _done.TryGetValue(frame, out set) ? set.ToList() : new List<int>();
			}
			// Reply layout: type 3, the frame in 4 bytes, the tile count in 2 bytes low byte
			// first, then each tile id in 2 bytes; two finished tiles make an 11-byte reply.
			var ack = new byte[7 + done.Count * 2];
			ack[0] = 3;
			Buffer.BlockCopy(BitConverter.GetBytes(frame), 0, ack, 1, 4);
			ack[5] = (byte)done.Count; ack[6] = (byte)(done.Count >> 8);
			for(int i = 0; i < done.Count; i++) { ack[7 + i * 2] = (byte)done[i]; ack[8 + i * 2] = (byte)(done[i] >> 8); }
			_s.SendBinary(ack, 0, ack.Length);
			FrameDone?.Invoke();
		}

		private void EnsureSize(int w, int h) {
			if(w <= 0 || h <= 0 || (w == _w && h == _h)) return;
			_w = w; _h = h;
			SizeChanged?.Invoke(w, h);
		}

		private void Cleanup() {
			// Shifting the key right by 16 recovers its frame number.
			foreach(var k in _parts.Keys.Where(k => (uint)(k >> 16) + 8 < _newest).ToList()) _parts.Remove(k);
			foreach(var k in _done.Keys.Where(k => k + 8 < _newest).ToList()) _done.Remove(k);
		}

		private void Decode(int x, int y, int w, int h, byte[] jpg) {
			try {
				using(var ms = new MemoryStream(jpg)) {
					BitmapSource src = new JpegBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
					if(src.Format != PixelFormats.Bgr32) src = new FormatConvertedBitmap(src, PixelFormats.Bgr32, null, 0);
					// Pixels are clipped to the smaller of the announced tile size and the decoded
					// image, and rows are packed with a stride of sw*4.
					int sw = Math.Min(w, src.PixelWidth), sh = Math.Min(h, src.PixelHeight);
					var px = new byte[sw * sh * 4];
					src.CopyPixels(new System.Windows.Int32Rect(0, 0, sw, sh), px, sw * 4, 0);
					TileDecoded?.Invoke(x, y, sw, sh, px);
				}
			} catch { }
		}

		private sealed class Part {
			public int X, Y, W, H, Count, Got;
			public byte[][] Chunks;
		}
	}
}
