/*
 * Converts an Intel HEX firmware file into a flat binary, a JSON description and a 2048-byte
 * header file, and also writes an encoded copy that is packed into a zip. Main reads the data
 * records into one byte array, then derives a byte-sum signature, a size, a CRC-32 and a start
 * address into a ConfigType. It writes the raw .bin and .json beside the input, encodes the bytes,
 * and writes the encoded .bin and .json under the second argument's path. It then writes the
 * header next to the input and zips the encoded pair. The static file-name fields carry paths
 * between these steps, and some of them are reassigned partway through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace CC_Hex2Bin
{
    class Program
    {
        /// <summary>
        /// Key bytes applied by GetFwEncData; the array length must equal ENC_MAX_SIZE, because the
        /// encoder's index cycles through 0..ENC_MAX_SIZE-1.
        /// </summary>
        private static readonly byte[] encKey = new byte[ENC_MAX_SIZE] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00 };

        const string TOOL_VERSION = "V0.0.7";

        /// <summary>
        /// Paths built in Main from the first argument; the bin and json paths are later switched
        /// to the second argument for the encoded output.
        /// </summary>
        static string InputHexFileName;
        static string OutputBinFileName;
        static string OutputJsonFileName;
        static string OutputMbrBinFileName;
        /// <summary>
        /// Character offsets within a HEX line ":LLAAAATT&lt;data&gt;CC": the length at 1, the
        /// address at 3, the type at 7 and the data at 9.
        /// </summary>
        const byte HEX_LEN_OFFSET = 1;
        const byte HEX_ADDR_OFFSET = 3;
        const byte HEX_TYPE_OFFSET = 7;
        const byte HEX_DATA_OFFSET = 9;
        const byte HEX_LEN_SIZE = 2;
        const byte HEX_ADDR_SIZE = 4;
        const byte HEX_TYPE_SIZE = 2;
        const byte ENC_MAX_SIZE = 20;
        // MBR
        const string ENTER_OTA_MODE_CODE = "0x404F5441";
        const string OTA_IMAGE_VALID_CODE = "0x5613C648";
        const string OTA_CHUNK_OFFSET = "0x00000000";
        const string OTA_CHUNK_SIZE = "0x000000FF";
        /// <summary>
        /// Upper bound in bytes on what the signature and CRC cover and on the size written into
        /// the header file.
        /// </summary>
        const int FW_MAX_FILE_SIZE = 235520;
        /// <summary>
        /// All values are hex strings without a 0x prefix, for example a size of 4096 stored as
        /// "1000"; EncMode is "0" for raw output and "1" for encoded output.
        /// </summary>
        public class ConfigType
        {
            public string Signature { get; set; }
            public string FileSize { get; set; }
            public string FileCRC { get; set; }
            public string StartAddress { get; set; }
            public string EncMode { get; set; }
        }
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Version:" + TOOL_VERSION);
                Console.WriteLine("Invalid parameters! ex. CC_Hex2Bin.exe .\\Objects\\EVB_M0p .\\Objects\\ENC\\EVB_M0p");
                while (true)
                {
                }
            }
            byte[] raw_arr;
            byte[] enc_arr;
            var config = new ConfigType();
            string input_file_name = args[0];
            string file_name = args[1];

            string file_path = Path.GetDirectoryName(file_name);
            if (!Directory.Exists(file_path))
            {
                Directory.CreateDirectory(file_path);
            }

            InputHexFileName = input_file_name + ".hex";
            OutputBinFileName = input_file_name + ".bin";
            OutputJsonFileName = input_file_name + ".json";
            OutputMbrBinFileName = input_file_name + "_mbr.bin";

            // get raw fw message
            raw_arr = GetFwRawdata(InputHexFileName);
            // The signature, size and CRC all come from the raw bytes, so the encoded JSON written
            // later describes the unencoded image.
            config.Signature = GetFwSignature(raw_arr);
            config.FileSize = GetFwSize(raw_arr);
            config.FileCRC = GetFwCRC(raw_arr);
            config.StartAddress = GetFwStartAddress(InputHexFileName);
            config.EncMode = "0";

            // export raw bin
            ExportConfigFile(OutputJsonFileName, config);
            ExportImageFile(OutputBinFileName, raw_arr);

            // get enc fw message
            enc_arr = GetFwEncData(raw_arr);
            OutputBinFileName = file_name + ".bin";
            OutputJsonFileName = file_name + ".json";
            config.EncMode = "1";

            // export enc files
            ExportConfigFile(OutputJsonFileName, config);
            // The size is clamped only after both JSON files are written, so the JSON keeps the
            // true size and only the header gets the cap.
            if (Convert.ToInt32(config.FileSize, 16) > FW_MAX_FILE_SIZE)
            {
                config.FileSize = FW_MAX_FILE_SIZE.ToString("x");
            }
            ExportMbrFile(OutputMbrBinFileName, config);
            ExportImageFile(OutputBinFileName, enc_arr);

            // zip files
            ZipFiles(Path.GetDirectoryName(file_name), Path.GetFileName(file_name));
            
        }
        /// <summary>
        /// Adds every byte into an unsigned 32-bit total that wraps around, over at most
        /// FW_MAX_FILE_SIZE bytes; for example, bytes 0x01 and 0xFF give "100".
        /// </summary>
        private static string GetFwSignature(byte[] image_array)
        {
            UInt32 signature = 0;
            if (image_array.Length > FW_MAX_FILE_SIZE)
            {
                byte[] new_img_arr = new byte[FW_MAX_FILE_SIZE];
                Array.Copy(image_array, 0, new_img_arr, 0, FW_MAX_FILE_SIZE);
                foreach (byte item in new_img_arr)
                {
                    signature += item;
                }
            }
            else
            {
                foreach (byte item in image_array)
                {
                    signature += item;
                }
            }
            return signature.ToString("x");
        }
        private static string GetFwSize(byte[] image_array) // unit: byte
        {
            return image_array.Length.ToString("x");
        }
        /// <summary>
        /// CRC-32 of the first FW_MAX_FILE_SIZE bytes, or of the whole image if it is shorter,
        /// returned as lowercase hex.
        /// </summary>
        private static string GetFwCRC(byte[] image_array)
        {
            if (image_array.Length > FW_MAX_FILE_SIZE)
            {
                byte[] new_img_arr = new byte[FW_MAX_FILE_SIZE];
                Array.Copy(image_array, 0, new_img_arr, 0, FW_MAX_FILE_SIZE);
                return CRC32Bytes(new_img_arr).ToString("x");
            }
            else
            {
                return CRC32Bytes(image_array).ToString("x");
            }
        }
        /// <summary>
        /// Assumes that the first line carries the upper 16 address bits in its data field and that
        /// the second line's address field holds the lower 16; for example, ":020000040800F2"
        /// followed by ":10000000..." yields "08000000". A file with fewer than two lines, or short
        /// lines, throws.
        /// </summary>
        private static string GetFwStartAddress(string hex_file_name)
        {
            string addrHW, addrLW;

            using (System.IO.StreamReader fileReader = new System.IO.StreamReader(hex_file_name))
            {
                addrHW = fileReader.ReadLine().Substring(HEX_DATA_OFFSET, HEX_ADDR_SIZE);
                addrLW = fileReader.ReadLine().Substring(HEX_ADDR_OFFSET, HEX_ADDR_SIZE);
            }
            return addrHW + addrLW;
        }
        /// <summary>
        /// For each position i, adds i mod 20 to the byte with 8-bit wraparound and then XORs it
        /// with encKey[i mod 20]; for example, at i=21 the offset and the key index are both 1. The
        /// output has the same length as the input.
        /// </summary>
        private static byte[] GetFwEncData(byte[] image_array)
        {
            UInt32 i;
            int n = image_array.Length;
            byte[] ret_img_arr = new byte[n];
            byte enc_idx = 0;

            for (i = 0; i < n; i++)
            {
                byte tmp = (byte)(image_array[i] + enc_idx);
                ret_img_arr[i] = (byte)(tmp ^ encKey[enc_idx]);
                enc_idx++;
                enc_idx = (byte)(enc_idx % ENC_MAX_SIZE);
            }
            return ret_img_arr;
        }
        /// <summary>
        /// Concatenates the data fields of type-00 records in file order; the record addresses are
        /// not used, so separate address ranges are packed end to end. Because only len*2
        /// characters after offset 9 are read, the trailing checksum byte is not included.
        /// </summary>
        private static byte[] GetFwRawdata(string hex_file_name)
        {
            string rstring, type_segment;
            List<byte> arr = new List<byte>();

            using (System.IO.StreamReader fileReader = new System.IO.StreamReader(hex_file_name))
            {
                while ((rstring = fileReader.ReadLine()) != null)
                {
                    string len_segment = rstring.Substring(HEX_LEN_OFFSET, HEX_LEN_SIZE);
                    type_segment = rstring.Substring(HEX_TYPE_OFFSET, HEX_TYPE_SIZE);

                    if (type_segment == "00")
                    {
                        // The record length counts bytes, and each byte is two hex characters.
                        int len = Convert.ToInt32(len_segment, 16) * 2;
                        byte[] byteArr = StringHexToByteArray(rstring.Substring(HEX_DATA_OFFSET, len));

                        foreach (byte item in byteArr)
                        {
                            arr.Add(item);
                        }
                    }
                }
            }
            return arr.ToArray();
        }
        private static void ExportConfigFile(string file_name, ConfigType config)
        {
            string json = config.ToJSON();
            File.WriteAllText(file_name, json);
        }
        private static void ExportImageFile(string file_name, byte[] image_array)
        {
            File.WriteAllBytes(file_name, image_array);
        }
        /// <summary>
        /// Writes eight 4-byte words in the host's byte order, then pads with zeros until the file
        /// is 2048 bytes long.
        /// </summary>
        private static void ExportMbrFile(string file_name, ConfigType config)
        {
            using (System.IO.FileStream file_stream = new System.IO.FileStream(file_name, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                int i;
                byte[] byteData_temp;

                byteData_temp = new byte[4];
                uint mbr_idx = 2048;

                // reset address = 0
                file_stream.Write(byteData_temp, 0, 4);
                mbr_idx -= 4;

                // OTA valid code
                byteData_temp = BitConverter.GetBytes(Convert.ToInt32(OTA_IMAGE_VALID_CODE, 16));
                file_stream.Write(byteData_temp, 0, 4);
                mbr_idx -= 4;

                // start address
                byteData_temp = BitConverter.GetBytes(Convert.ToInt32(config.StartAddress, 16));
                file_stream.Write(byteData_temp, 0, 4);
                mbr_idx -= 4;

                // signature0
                byteData_temp = BitConverter.GetBytes(Convert.ToInt32(config.Signature, 16));
                file_stream.Write(byteData_temp, 0, 4);
                mbr_idx -= 4;

                // file size
                byteData_temp = BitConverter.GetBytes(Convert.ToInt32(config.FileSize, 16));
                file_stream.Write(byteData_temp, 0, 4);
                mbr_idx -= 4;

                // file crc
                byteData_temp = BitConverter.GetBytes(Convert.ToInt32(config.FileCRC, 16));
                file_stream.Write(byteData_temp, 0, 4);
                mbr_idx -= 4;

                // OTA chunk offset
                byteData_temp = BitConverter.GetBytes(Convert.ToInt32(OTA_CHUNK_OFFSET, 16));
                file_stream.Write(byteData_temp, 0, 4);
                mbr_idx -= 4;

                // OTA chunk size
                byteData_temp = BitConverter.GetBytes(Convert.ToInt32(OTA_CHUNK_SIZE, 16));
                file_stream.Write(byteData_temp, 0, 4);
                mbr_idx -= 4;

                // zero padding
                byteData_temp = new byte[4];
                // After 8 words (32 bytes), mbr_idx is 2016, which is written one zero byte at a
                // time.
                for (i = 0; i < mbr_idx; i++)
                {
                    file_stream.Write(byteData_temp, 0, 1);
                }
            }
        }
        /// <summary>
        /// Reads each pair of characters from index 0 as one byte; an odd trailing character makes
        /// Substring throw.
        /// </summary>
        public static byte[] StringHexToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Reflected CRC-32 with polynomial 0xEDB88320, initial value 0xFFFFFFFF and a final
        /// inversion; "123456789" gives cbf43926.
        /// </summary>
        private static UInt32 CRC32Bytes(byte[] bytes)
        {
            unchecked
            {
                UInt32 result = 0xffffffff;
                int length = bytes.Length;

                for (int x = 0; x < length; ++x)
                {
                    result ^= bytes[x];
                    for (int i = 8; i > 0; --i)
                    {
                        result = (result & 1) == 1 ? (result >> 1) ^ 0xedb88320 : result >> 1;
                    }
                }

                return ~result;
            }
        }
        /// <summary>
        /// Builds OTA_Image.zip in file_path from the encoded .bin and .json, then deletes both
        /// loose files so that only the archive is left.
        /// </summary>
        static void ZipFiles(string file_path, string file_name)
        {
            // Relative to the working directory; it stays empty so that CreateFromDirectory
            // produces an archive with no entries, which is then opened for update.
            string tmp_file_path = "./temp";
            if (!Directory.Exists(tmp_file_path))
            {
                Directory.CreateDirectory(tmp_file_path);
            }
            string zip_file_path = string.Concat(file_path, "/OTA_Image.zip");
            if (File.Exists(zip_file_path))
            {
                File.Delete(zip_file_path);
            }
            ZipFile.CreateFromDirectory(tmp_file_path, zip_file_path);

            using (var archive = ZipFile.Open(zip_file_path, ZipArchiveMode.Update))
            {
                archive.CreateEntryFromFile(file_path + "/" + file_name + ".bin", file_name + ".bin");
                archive.CreateEntryFromFile(file_path + "/" + file_name + ".json", file_name + ".json");
            }

            if (Directory.Exists(tmp_file_path))
            {
                // A non-recursive delete, which works because nothing is ever placed in the
                // directory.
                Directory.Delete(tmp_file_path);
            }
            if (File.Exists(file_path + "/" + file_name + ".bin"))
            {
                File.Delete(file_path + "/" + file_name + ".bin");
            }
            if (File.Exists(file_path + "/" + file_name + ".json"))
            {
                File.Delete(file_path + "/" + file_name + ".json");
            }
        }
        
    }

    public static class JSONHelper
    {
        /// <summary>
        /// Extension method on any object, so config.ToJSON() in ExportConfigFile serializes
        /// ConfigType's public properties.
        /// </summary>
        public static string ToJSON(this Object obj)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);
        }
        public static string ToJSON(this Object obj, int recursionDepth)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RecursionLimit = recursionDepth;
            return serializer.Serialize(obj);
        }
    }
}
