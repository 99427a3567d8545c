using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Ixlaren
{
    // 진단 기록. 여러 스레드, 여러 프로세스(트레이·시스템·에이전트·서비스)가 같은 파일에 한 줄씩 덧붙인다.
    public static class Log
    {
        private static readonly object _lock = new object();
        private static string _who = "app";

        public static string Who
        {
            set { _who = string.IsNullOrEmpty(value) ? "app" : value; }
        }

        private static string FilePath
        {
            get { return Path.Combine(DataStore.Dir, "ixlaren.log"); }
        }

        // 절대 던지지 않는다. 데이터 폴더가 없으면 만들지 않고 버린다.
        // 다른 프로세스가 쓰는 중이면 잠깐 기다렸다 다시, 그래도 안 되면 버린다.
        public static void Write(string text)
        {
            try
            {
                if (!Directory.Exists(DataStore.Dir)) return;
                byte[] line = Encoding.UTF8.GetBytes(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    + " [" + _who + "] " + text + Environment.NewLine);
                lock (_lock)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                                fs.Write(line, 0, line.Length);
                            return;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(10);
                        }
                    }
                }
            }
            catch { }
        }
    }
}
