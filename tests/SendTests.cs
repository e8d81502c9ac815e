using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Rhino.FileIO;
using Xunit;

namespace ZalnoRo.Tests
{
    public class SendTests : IClassFixture<BridgeServerProcess>
    {
        private readonly BridgeServerProcess server;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own settings
        /// folder and opener log while the server fixture is shared.
        /// </summary>
        private readonly RhinoHost host = new RhinoHost();

        public SendTests(BridgeServerProcess server) { this.server = server; }

        /// <summary>
        /// The address is typed as the answer to the settings prompt, and the run does not pause.
        /// </summary>
        private string Send(string model, params string[] commands)
            => host.Run(model, 0, new[] { "MidanixSettings", server.Url }.Concat(commands).ToArray());

        /// <summary>
        /// Takes the text after the last '=': "…/canvas?handover=abc" gives abc.
        /// </summary>
        private static string IdOf(string address) => address.Substring(address.LastIndexOf('=') + 1);

        [Fact]
        public void SendModelUploadsTheVisibleObjectsInWorldCoordinatesAndHandsTheIdToAppThenBrowser()
        {
            var output = Send(RhinoHost.Sample, "MidanixSendModel", "MidanixSendModel");

            Assert.Contains("MIDANIX: Sende 7 sichtbare Objekte", output);
            var opened = host.Opened;
            // Each send opens two addresses, the app address and then the canvas address, so the
            // second send's pair sits at indexes 2 and 3.
            Assert.Equal(4, opened.Length);
            var id = IdOf(opened[1]);
            Assert.Equal("web+midanix://h/" + id, opened[0]);
            Assert.Equal(server.Url + "/canvas?handover=" + id, opened[1]);

            var downloaded = Path.Combine(RhinoHost.NewTempDir(), "model.3dm");
            // The canvas route returns the stored upload unchanged, so this reads back exactly the
            // uploaded model.
            new WebClient().DownloadFile(opened[1], downloaded);
            var model = File3dm.Read(downloaded);
            Assert.Equal(Rhino.UnitSystem.Millimeters, model.Settings.ModelUnitSystem);
            // Rhino3dm's File3dmObjectTable.CopyTo leaves nulls, so the table is walked by its enumerator.
            var objects = new List<File3dmObject>();
            foreach (var o in model.Objects) objects.Add(o);
            Assert.Equal(new[] { "Blockteil", "Box", "Hinweislinie", "Kurve", "Schraffur", "SubD", "Text" }, objects.Select(o => o.Name).OrderBy(n => n));
            var blockMember = objects.Single(o => o.Name == "Blockteil").Geometry.GetBoundingBox(true);
            Assert.Equal(100, blockMember.Min.X, 6);
            Assert.Equal(101, blockMember.Max.X, 6);

            Assert.Matches(@"^sample_\d{4}-\d\d-\d\d_\d{4}\.3dm$", server.Meta(id, "filename"));
            Assert.Equal("Millimeters", server.Meta(id, "units"));
            Assert.Equal(new[] { "101", "20", "30" }, new[] { "bbox_x", "bbox_y", "bbox_z" }.Select(k => server.Meta(id, k)));
            // Both sends carry the same link_id, so repeated sends of one model share it.
            Assert.Equal(server.Meta(id, "link_id"), server.Meta(IdOf(opened[3]), "link_id"));
        }

        [Fact]
        public void SendViewUploadsAPngOfTheViewWithItsCamera()
        {
            Send(RhinoHost.Sample, "MidanixSendView");

            var opened = host.Opened;
            Assert.Equal(2, opened.Length);
            var id = IdOf(opened[1]);
            Assert.Equal("web+midanix://h/" + id, opened[0]);
            using (var png = new System.Drawing.Bitmap(Path.Combine(server.Store, id)))
                Assert.Equal(new System.Drawing.Size(640, 480), png.Size);
            Assert.Equal("view.png", server.Meta(id, "filename"));
            Assert.Equal("60,-80,40", server.Meta(id, "cam_loc"));
            Assert.Equal("5,10,15", server.Meta(id, "cam_tgt"));
            Assert.Equal("50", server.Meta(id, "lens_mm"));
        }

        [Fact]
        public void WindowVariantOpensOnlyTheCanvasAddress()
        {
            Send(RhinoHost.Sample, "MidanixSendModelWindow");

            var opened = Assert.Single(host.Opened);
            Assert.StartsWith(server.Url + "/canvas?handover=", opened);
            Assert.True(File.Exists(Path.Combine(server.Store, IdOf(opened))));
        }

        [Fact]
        public void AnEmptyModelGivesNothingAndUploadsNothing()
        {
            var before = server.UploadCount;

            // A null model opens an empty untitled document.
            var output = Send(null, "MidanixSendModel");

            Assert.Contains("MIDANIX: Keine sichtbare Geometrie zum Senden.", output);
            Assert.Contains("MidanixSendModel: Nothing", output);
            Assert.Equal(before, server.UploadCount);
        }

        [Fact]
        public void UploadErrorsFailWithTheirMessageAndOpenNothing()
        {
            var output = host.Run(RhinoHost.Sample, 0,
                "MidanixSettings", server.Url + "/missing", "MidanixSendView",
                "MidanixSettings", "http://127.0.0.1:1", "MidanixSendModel");

            Assert.Contains("MIDANIX: Upload fehlgeschlagen (HTTP 404)", output);
            Assert.Contains("MidanixSendView: Failure", output);
            Assert.Contains("MIDANIX: Upload-Fehler: ", output);
            Assert.Contains("MidanixSendModel: Failure", output);
            // Neither failure hands any address to the opener, so the log is never written.
            Assert.Empty(host.Opened);
        }
    }
}
