/*
 * Reads and writes values in the CONFIG section of INI files through the Win32 profile functions.
 * Reads take a full path, while writes build the path from the current working directory, the
 * given name and an .ini extension.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DigitalWM
{

    class INIOperation
    {

        [DllImport("kernel32")] //返回0表示失败，非0为成功
        private static extern long WritePrivateProfileString(string section, string key, string val, string filepath);
        [DllImport("kernel32")] //返回取得字符串缓冲区的长度
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retval, int size, string filePath);
        public static string GetValue(string key, string path)
        {
            StringBuilder temp = new StringBuilder(1024);
            // A missing key or file yields the empty default, and a value longer than 1023
            // characters comes back truncated to fit the 1024-character buffer.
            GetPrivateProfileString("CONFIG", key, "", temp, 1024, path);
            return temp.ToString();
        }

        public static void SetValue(String key, String value, String fileName)//将修改后的值写入ini文件
        {
            try
            {
                string filePath = Directory.GetCurrentDirectory() + "\\" + fileName + ".ini";
                WritePrivateProfileString("CONFIG", key, value, filePath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
