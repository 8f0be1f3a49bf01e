using System;

namespace Utils.NumberTools
{
    public class NumberTools
    {
        //a SQL szerver verzióját (pl. 12.0.2000.8) átalakítja számszerűre (pl. 1200)
        public static int SQLversionConverter(string version)
        {
            // Only the first digit of the minor part counts, so "10.50.1600.1" gives 1005.
            int result = ((Int16.Parse(version.Split('.')[0]) * 100) +
                        (Int16.Parse(version.Split('.')[1].Substring(0, 1))));

            return result;
        }
    }
}
