using System;

namespace Calrelio.Registration {
    public class RegistrationHelper {

        public static string GetRegKey(string type, string facility, string station, string city, string state, string so) {
            string regKey = "";

            switch (type) {
                case "V":
                    regKey = GetWinVRSRegKey(facility, station, city, state, so);
                    break;

                case "L":
                    regKey = GetWinVRSLTRegKey(facility, station, city, state, so);
                    break;

                case "D":
                    regKey = GetWinDDERegKey(facility, station, city, state, so);
                    break;

                case "T":
                    regKey = GetISiteRegKey(facility, station, city, state, so);
                    break;

                case "1":
                    regKey = Get190TargetsRegKey(facility, station, city, state, so);
                    break;

                default:
                    throw new Exception("Invalid Registration Type");
            }

            return regKey;
        }

        private static string GetWinVRSRegKey(string facility, string station, string city, string state, string so) {
            ulong key = 182754221;
            ulong kval = 0;

            for (int i = 0; i < facility.Length; i++) {
                key += (ulong)facility[i];
                key -= (ulong)i;
            }


            for (int i = 0; i < station.Length; i++)  {
                kval += 255ul - station[i];
            }

            key += (kval * 10000);
            kval = 0;

            for (int i = 0; i < city.Length; i++) {
                kval += city[i] * 2ul;
            }

            key += (kval * 1000);
            kval = 0;

            for (int i = 0; i < state.Length; i++) {
                kval += state[i];
                kval += state[i] % 2ul;
            }

            key += kval * 100;
            kval = 0;

            for (int i = 0; i < so.Length; i++) {
                key += so[i];
                key += so[i] * (so[i] + 5ul);
            }

            return key.ToString();
        }

        private static string GetWinVRSLTRegKey(string facility, string station, string city, string state, string so) {
            ulong key = 571145123ul;
            ulong kval = 0;

            for (int i = 0; i < facility.Length; i++) {
                key += (ulong)facility[i];
                key -= (ulong)(i);
            }

            for (int i = 0; i < station.Length; i++) {
                kval += 255ul - station[i];
            }

            key += (kval * 10000);
            kval = 0;

            for (int i = 0; i < city.Length; i++) {
                kval += city[i] * 2ul;
                if (i % 2 == 0){
                    kval += 20;
                }
            }

            key += (kval * 1000);
            kval = 0;

            for (int i = 0; i < state.Length; i++) {
                kval += state[i];
                kval += state[i] % 2ul;
            }

            key += kval * 100;
            kval = 0;

            for (int i = 0; i < so.Length; i++) {
                key += so[i];
                key += so[i] * (so[i] + 5ul);
                key += so[i] * (ulong)i;
            }

            return key.ToString();
        }

        private static string GetWinDDERegKey(string facility, string station, string city, string state, string so) {
            long key = 37048923;
            long kval = 0;

            for (int i = 0; i < facility.Length; i++) {
                kval += (long)facility[i] * i;
            }

            key += (kval * 1000);

            if (station != "1" && station != "") {
                kval = 0;

                for (int i = 0; i < station.Length; i++) {
                    kval += (long)station[i] * (i + 1);
                }

                key += kval;
            }

            kval = 0;

            for (int i = 0; i < city.Length; i++) {
                kval += (long)city[i] * (i + 4);
            }
            key += kval;

            kval = 0;

            for (int i = 0; i < so.Length; i++) {
                kval += so[i];
            }

            key += (kval * 250);


            return key.ToString();
        }

        private static string GetISiteRegKey(string facility, string station, string city, string state, string so) {
            long key = 185274122;
            long kval = 0;

            for (int i = 0; i < facility.Length; i++) {
                key += (long)facility[i];
                key -= i;
            }


            for (int i = 0; i < station.Length; i++)  {
                kval += 255 - station[i];
            }

            key += (kval * 10000);
            kval = 0;

            for (int i = 0; i < city.Length; i++) {
                kval += city[i] * 2;
            }

            key += kval * 1000;
            kval = 0;

            for (int i = 0; i < state.Length; i++) {
                kval += state[i];
                kval += state[i] % 2;
            }

            key += kval * 100;

            for (int i = 0; i < so.Length; i++) {
                key += so[i];
                key += so[i] * (so[i] + 5L);
            }

            return key.ToString();
        }

        private static string Get190TargetsRegKey(string facility, string station, string city, string state, string so) {
            ulong key = 0x88888888;
            ulong kval = 0;

            // Initialize kval as unique to solution ID:
            kval = kval | key;
            kval = 0;

            // Facility:
            for (int i = 0; i < facility.Length; i++) {
                kval += facility[i];
                kval -= (ulong)(10 * i);
            }
            key = key + kval;
            kval = 0;

            // Station:
            for (int i = 0; i < station.Length; i++) {
                 kval += 0xFF000000ul * station[i];
            }
            key = key + kval;
            kval = 0;

            // Solution ID:
            for (int i = 0; i < so.Length; i++) {
                kval += 0xFF0000ul * so[i];
            }
            key = key + kval;
            kval = 0;

            // City:
            for (int i = 0; i < city.Length; i++) {
                 kval += 0xFF00ul * (city[i] + 128ul);
            }
            key = key + kval;
            kval = 0;

            // State:
            for (int i = 0; i < state.Length; i++) {
                kval += 0xFFul * state[i];
            }
            key = key + kval;

            return key.ToString();
        }

        private static int DateAsCodedInt() {
            DateTime dt = DateTime.Now;
            int d = 0;

            d = d | dt.Year << 2;
            d = d | dt.Month << 1;
            d = d | dt.Day;
            return d;
        }

    }

}
