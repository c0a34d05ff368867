/*
 * Manages a small INI file in the machine-wide application data folder that holds a [server]
 * section with one ListeningPort entry. The file can be written, tested for and deleted, and each
 * operation builds the same path on its own.
 */
using System;
using System.IO;

namespace ElraNex
{
    class IniFile
    {
        public static void WriteListeningPort(int port)
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ExampleVendor", "Fenlenor");

            // CreateDirectory succeeds even when the folder already exists, so every write can
            // call it.
            Directory.CreateDirectory(dir);

            string filePath = Path.Combine(dir, "ElraNex.ini");

            string[] lines = {
                "[server]",
                $"ListeningPort={port}"
            };

            // Replaces the whole file; for port 50123 it holds the line [server] followed by
            // ListeningPort=50123.
            File.WriteAllLines(filePath, lines);
        }

        public static void Delete()
        {
            string iniFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "Fenlenor", "ElraNex.ini");
            // The existence check turns deleting an absent file into a no-op.
            if (File.Exists(iniFilePath))
                File.Delete(iniFilePath);
        }

        public static bool IsExists()
        {
            return File.Exists(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ExampleVendor", "Fenlenor", "ElraNex.ini"));
        }
    }
}
