/*
 * Keeps the last lines written to the log in a fixed ring of 1000 slots shared by the whole app,
 * each stamped with local time in "G" format. WriteLine overwrites the slot at curPos and advances
 * it with wrap-around. DebugLog copies the entries out in order, oldest first.
 */
using System;

namespace Melderio
{
    public class Log
    {
        const int LOG_LEN = 1000;
        static string[] logRing = new string[LOG_LEN];
        static int curPos = 0;

        public static void WriteLine(string line)
        {
            var logLine = $"{DateTime.Now.ToString("G")} {line}";
            logRing[curPos] = logLine;
            // curPos always names the next slot to be overwritten; after slot 999 it wraps to 0.
            curPos = ++curPos % LOG_LEN;
        }
        public static string[] DebugLog()
        {
            // Scans forward from just past the write slot to find the oldest filled slot. Example:
            // after three writes curPos is 3, the scan wraps to slot 0, and length becomes 1000 -
            // (1000 - 3) = 3, giving slots 0, 1 and 2.
            var first = (curPos + 1) % LOG_LEN;
            while (first != curPos)
            {
                if (logRing[first] != null)
                {
                    break;
                }
                first = ++first % LOG_LEN;
            }
            int length = LOG_LEN;
            if (first < curPos)
            {
                length -= LOG_LEN - (curPos - first);
            }
            else if (first > curPos)
            {
                length -= first - curPos;
            }
            var result = new string[length];

            for (int i = 0; i < length; ++i)
            {
                var pos = (first + i) % LOG_LEN;
                result[i] = logRing[pos];
            }
            return result;
        }
    }
}
