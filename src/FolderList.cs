/*
 * Builds the folder listing text used for remote browsing, and splits text into pieces of limited
 * size. Build either lists shortcut folders and ready drives by full path with a label, or lists
 * the visible subfolders and then the files of one folder by bare name. Add writes every record,
 * and Split cuts the result by UTF-8 byte count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixlaren
{
    // 원격 탐색용 폴더 목록: 항목은 '\u001E' 로, 항목 안의 칸(종류 D/F, 크기, 이름, 표시 이름)은 탭으로 나눈다.
    // 경로가 비어 있으면 바탕 화면, 다운로드, 문서와 준비된 드라이브를 돌려준다.
    public static class FolderList
    {
        private const int MaxItems = 3000;

        public static string Build(string path)
        {
            StringBuilder sb = new StringBuilder();
            // Drive labels read as the drive name followed by the volume label, or by a Kind text
            // when the volume label is empty. A drive that throws is skipped.
            if (string.IsNullOrEmpty(path))
            {
                Add(sb, true, 0L, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "바탕 화면");
                Add(sb, true, 0L, Transfers.DownloadsFolder(), "다운로드");
                Add(sb, true, 0L, Environment.GetFolderPath(Environment.SpecialFolder.Personal), "문서");
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!d.IsReady) continue;
                        string label = d.Name.TrimEnd('\\') + " " + (string.IsNullOrEmpty(d.VolumeLabel) ? Kind(d.DriveType) : d.VolumeLabel);
                        Add(sb, true, 0L, d.RootDirectory.FullName, label);
                    }
                    catch { }
                }
                return sb.ToString();
            }

            if (!Directory.Exists(path)) throw new DirectoryNotFoundException("폴더가 없습니다");
            DirectoryInfo dir = new DirectoryInfo(path);
            // The 3000 cap is shared, with folders counted first, so a folder with 3000 or more
            // subfolders lists no files.
            int count = 0;
            foreach (DirectoryInfo sub in dir.EnumerateDirectories()
                .Where(x => (x.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if (count++ >= MaxItems) break;
                Add(sb, true, 0L, sub.Name, null);
            }
            foreach (FileInfo file in dir.EnumerateFiles()
                .Where(x => (x.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if (count++ >= MaxItems) break;
                long size = 0L;
                try { size = file.Length; } catch { }
                Add(sb, false, size, file.Name, null);
            }
            return sb.ToString();
        }

        private static string Kind(DriveType t)
        {
            switch (t)
            {
                case DriveType.Removable: return "USB";
                case DriveType.Network: return "네트워크";
                case DriveType.CDRom: return "CD";
                default: return "로컬 디스크";
            }
        }

        private static void Add(StringBuilder sb, bool dir, long size, string name, string label)
        {
            // Names containing a tab or the record separator would break the fields and are
            // dropped, though they still count toward MaxItems.
            if (string.IsNullOrEmpty(name) || name.IndexOf('\t') >= 0 || name.IndexOf('\u001E') >= 0) return;
            if (sb.Length > 0) sb.Append('\u001E');
            // Example records: D, 0, Docs for a folder and F, 1024, a.txt for a file, with tabs
            // between fields. Folder sizes are always 0.
            sb.Append(dir ? 'D' : 'F').Append('\t').Append(size).Append('\t').Append(name);
            if (label != null) sb.Append('\t').Append(label.Replace('\t', ' '));
        }

        // UTF-8 로 maxBytes 를 넘지 않게 나눈다. 서로게이트 쌍은 쪼개지 않는다.
        public static List<string> Split(string s, int maxBytes)
        {
            List<string> parts = new List<string>();
            StringBuilder cur = new StringBuilder();
            int bytes = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int len = 1;
                // A high surrogate followed by another char is taken with it as one unit; a lone
                // one at the end counts alone.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length) len = 2;
                int n = Encoding.UTF8.GetByteCount(s.ToCharArray(), i, len);
                // A piece is closed before any unit that would exceed maxBytes, unless the piece
                // is empty, so a single unit larger than maxBytes still forms its own piece.
                // Example: maxBytes 5 and two 3-byte Hangul chars give two pieces.
                if (bytes + n > maxBytes && cur.Length > 0)
                {
                    parts.Add(cur.ToString());
                    cur.Clear();
                    bytes = 0;
                }
                cur.Append(s, i, len);
                bytes += n;
                i += len - 1;
            }
            // An empty input yields one empty string rather than an empty list.
            if (cur.Length > 0 || parts.Count == 0) parts.Add(cur.ToString());
            return parts;
        }
    }
}
