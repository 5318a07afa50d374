/*
 * Reads the server folder as an offline source and checks that ModuleData and FileManager turn its
 * files into the module list, bootloader names, revision names and image bytes. It also checks
 * that missing files and folders give null instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BrateVan.Tests
{
    public class ModuleDataTests
    {
        // The update server's files, also what a user picks in offline mode
        internal static readonly string ServerFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/server/fwu/"));

        [Fact]
        public void OfflineFolderFeedsTheModuleList()
        {
            FileManager fm = new FileManager(ConnectionMode.Offline, ServerFolder);
            ModuleData md = new ModuleData(fm);

            Assert.Equal("2026-08-01", md.DateStamp);
            Assert.Equal(new[] { 66, 67 }, md.Modules.Select(m => m.ID));
            Module m66 = md.GetByID(66);
            Assert.Equal("bl66.bin", m66.Bootloader);
            Assert.Equal(new[] { "m66r5.bin", "m66r6.bin" }, m66.FirmwareRevisions.Select(r => r.FileName));
            Assert.Equal("Revision 6", m66.FirmwareRevisions[1].ToString());
            Assert.Null(md.GetByID(67).Bootloader);
            Assert.Equal(6, fm.GetFile("m66r6.bin")[0]);

            // An unknown ID gives a module carrying the ID in its description, rather than null,
            // which the windows rely on.
            Module unknown = md.GetByID(99);
            Assert.Equal("Unknown module :99", unknown.Description);
            Assert.Empty(unknown.FirmwareRevisions);
        }

        [Fact]
        public void MissingFileGivesNull()
        {
            FileManager fm = new FileManager(ConnectionMode.Offline, ServerFolder);

            Assert.Null(fm.GetFile("missing.bin"));
            Assert.Null(fm.GetFileString("missing.xml"));
            Assert.Null(new ModuleData(new FileManager(ConnectionMode.Offline, "/nonexistent/")).DateStamp);
        }
    }
}
