/*
 * Exercises the camera API end to end: opens the device, reads camera details, sets exposure 200
 * and Y binning 128, then captures ten frames with rising exposure. Each frame is serialized to
 * JSON, and per-frame and total times are printed in milliseconds.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ToucanApi
{
    class Test
    {
        static void Main(string[] args)
        {
            // Main waits for DoAsync, so the process ends only when the captures are done.
            DoAsync().Wait();
        }

        public static async Task DoAsync()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.getCameraDetails("");
            await tc.setExposureTime(200);
            await tc.setYBinning(128);

            int i=0;
  
            long totalStart = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;

            while (i < 10)
            {
                 // The first pass sets exposure 0, then 10 and so on up to 90.
                 await tc.setExposureTime(i * 10);

                 long start = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                 var frame = await tc.getFrame(i*20);
                string json = JsonConvert.SerializeObject(frame);
                i++;
                long end = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                // i is incremented before printing, so the counts shown run from 1 to 10.
                Console.WriteLine("diff = " + (end-start).ToString() + ", time = " + i.ToString());
            }

            long totalEnd = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            Console.WriteLine("total = " + (totalEnd - totalStart).ToString());

        }
    }
}
