using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Ixlaren.Tests
{
    public class InputTests
    {
        static string Show(InputInjector.Ev e)
        {
            return e.Kind + " " + e.Code + (e.Ext ? "e" : "") + " " + e.X + " " + e.Y;
        }

        [Fact]
        public void LinesBecomeEventsAtTheMonitorOffsetAndHeldKeysAreReleased()
        {
            var got = new List<string>();
            // Coordinates gain the offsets: "M 10 20" becomes 1930, -80. Wheel lines W and H do
            // too (5+1920, 6-100). V does not.
            var inj = new InputInjector(e => got.Add(Show(e))) { OffsetX = () => 1920, OffsetY = () => -100 };
            inj.Handle("1 M 10 20");
            inj.Handle("2 D X2 10 20");
            // The trailing 1 marks an extended key, shown as "91e".
            inj.Handle("3 K 91 1");
            inj.Handle("4 K 65 0");
            inj.Handle("5 R 65 0");
            inj.Handle("6 W -120 5 6");
            inj.Handle("7 H 240 5 6");
            inj.Handle("8 V -3 4");
            inj.Handle("9 U L 1 2");
            // Lines with a bad number, unknown kind, unknown button, missing fields or no text are
            // dropped without an event.
            foreach (var bad in new[] { "x K 1 0", "10 Z 1 2", "11 D Q 1 2", "12 K", "13 M 1", "" }) inj.Handle(bad);
            Assert.Equal(new[] { "M 0 1930 -80", "D 4 1930 -80", "K 91e 0 0", "K 65 0 0", "R 65 0 0", "W -120 1925 -94",
                "H 240 1925 -94", "V 0 -3 4", "U 0 1921 -98" }, got);

            got.Clear();
            // Key 65 and button L were already released. That leaves key 91 and button X2 (code
            // 4), which comes up at the last mouse position, 1921, -98. A second ReleaseAll has
            // nothing left to send.
            inj.ReleaseAll();
            Assert.Equal(new[] { "R 91e 0 0", "U 4 1921 -98" }, got.OrderBy(s => s));
            got.Clear();
            inj.ReleaseAll();
            Assert.Empty(got);
        }

        [Fact]
        public void RepeatsAreDroppedButTheOtherCounterAndOldNumbersAreNot()
        {
            var got = new List<string>();
            var inj = new InputInjector(e => got.Add(Show(e)));
            // Numbers at 2^40 and above belong to a second counter, so host+1 never collides with
            // 1.
            long host = 1L << 40;
            inj.Handle("1 K 17 0");
            inj.Handle((host + 1) + " K 91 1");
            inj.Handle("1 K 17 0");                  // 40ms 뒤의 같은 번호
            inj.Handle("2 R 17 0");                  // 단축키 번호보다 작아도 받는다
            inj.Handle((host + 1) + " K 91 1");
            Assert.Equal(new[] { "K 17 0 0", "K 91e 0 0", "R 17 0 0" }, got);

            // 오래전에 본 번호는 잊는다 (기억은 최근 것만).
            for (int i = 3; i < 2000; i++) inj.Handle(i + " M 0 0");
            got.Clear();
            inj.Handle("1 K 17 0");
            Assert.Equal(new[] { "K 17 0 0" }, got);
        }
    }
}
