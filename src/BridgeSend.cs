/*
 * Captures the active Rhino viewport as a PNG, or bakes the visible model into an in-memory .3dm
 * file. Either payload is uploaded through HandoverApiClient.Ingest together with unit, camera and
 * size metadata. The returned handover id goes to Deliver, which opens it in an app or a browser.
 * For a model, SendModel passes each top-level object to BakeObject, which recurses into block
 * instances, multiplies their transforms, resolves layers along the nesting path and stores the
 * geometry through AddBakedGeometry. BakeObject updates a bounding box and an object count that
 * SendModel passes by reference; a count of zero ends the send before any file is written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ZalnoRo
{
    internal static class BridgeSend
    {
        /// <summary>
        /// Returns Failure when there is no active view, when the capture yields no bitmap or when
        /// the upload returns no id; otherwise it delivers the id and returns Success. newWindow
        /// makes Deliver use OpenNewWindow instead of SendToApp.
        /// </summary>
        public static Result SendView(RhinoDoc doc, bool newWindow)
        {
            var view = doc?.Views?.ActiveView;
            if (view == null) { RhinoApp.WriteLine("MIDANIX: Keine aktive Ansicht."); return Result.Failure; }

            // png is filled inside the using block, so the bitmap is disposed before the upload
            // starts.
            byte[] png;
            using (var bmp = view.CaptureToBitmap())
            {
                if (bmp == null) { RhinoApp.WriteLine("MIDANIX: Viewport-Capture fehlgeschlagen."); return Result.Failure; }
                using var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png);
                // ToArray copies the bytes out, so the stream can be disposed at the end of the
                // block.
                png = ms.ToArray();
            }

            // units is the enum name of the model unit system; Ingest drops any key whose value is
            // empty.
            var meta = new Dictionary<string, string> { ["host"] = "rhino", ["units"] = doc.ModelUnitSystem.ToString() };
            var vp = view.ActiveViewport;                       // ActiveViewport kann null sein
            if (vp != null)
            {
                meta["cam_loc"] = FormatPoint(vp.CameraLocation);
                meta["cam_tgt"] = FormatPoint(vp.CameraTarget);
                meta["lens_mm"] = FormatNumber(vp.Camera35mmLensLength);
            }

            var server = BridgeSettings.ServerUrl;
            // Integer division gives whole kilobytes, so 1500 bytes is reported as 1 KB.
            RhinoApp.WriteLine($"MIDANIX: Sende Ansicht ({png.Length / 1024} KB) an {server} ...");
            var id = HandoverApiClient.Ingest(server, "image", png, "view.png", meta);
            // A null id means Ingest has already printed the reason.
            if (id == null) return Result.Failure;

            Deliver(server, id, newWindow);
            return Result.Success;
        }

        // Modell als echte .3dm (Multimesh-fähig) statt STL
        public static Result SendModel(RhinoDoc doc, bool newWindow)
        {
            // The file object lives only for this method and is disposed when it returns.
            using var file = new File3dm();
            file.Settings.ModelUnitSystem = doc.ModelUnitSystem;

            // Every document layer is copied, hidden ones included, before any object is added.
            foreach (var lay in doc.Layers)
                file.AllLayers.Add(lay);

            // The box starts empty and grows with each baked object; if nothing is ever added it
            // stays invalid, which is handled when the diagonal is taken.
            var bbox = BoundingBox.Empty;
            int n = 0;
            // Über alle sichtbaren TOP-Level-Objekte iterieren — Instanzen
            // werden rekursiv in Welt-Koordinaten aufgelöst (transformiert + 
            // per-Komponenten-Layer-Auflösung entlang der Verschachtelung).
            foreach (var ro in doc.Objects)
            {
                // Hidden objects are skipped, and so are objects on a hidden layer or under a
                // hidden parent layer; instance members are checked again inside BakeObject.
                if (ro == null || ro.Geometry == null || ro.IsHidden) continue;
                if (!LayerVisible(doc, ro.Attributes.LayerIndex)) continue;
                // The walk starts with the identity transform, and the object's own layer is
                // passed as the inherited layer; fromInstance false keeps its full attributes.
                BakeObject(doc, file, ro, Transform.Identity, ro.Attributes.LayerIndex, false, ref bbox, ref n);
            }

            // Nothing rather than Failure: an empty visible scene is not treated as an error.
            if (n == 0) { RhinoApp.WriteLine("MIDANIX: Keine sichtbare Geometrie zum Senden."); return Result.Nothing; }

            // The N-format GUID gives 32 hex digits without hyphens, so every export gets its own
            // temp name.
            var tmp = Path.Combine(Path.GetTempPath(), "midanix_" + Guid.NewGuid().ToString("N") + ".3dm");
            byte[] bytes;
            try
            {
                var opt = new File3dmWriteOptions { Version = 7 };
                // This early return still runs the finally block, which removes the temp file.
                if (!file.Write(tmp, opt)) { RhinoApp.WriteLine("MIDANIX: .3dm-Export fehlgeschlagen."); return Result.Failure; }
                // The bytes are read back before the finally block deletes the file.
                bytes = System.IO.File.ReadAllBytes(tmp);
            }
            finally { try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { } }

            // The diagonal holds the extents of the box: a box from (0,0,0) to (2,3,4) sends
            // bbox_x=2, bbox_y=3 and bbox_z=4. An invalid box sends zeros.
            var diag = bbox.IsValid ? bbox.Diagonal : Vector3d.Zero;
            // link_id is kept in the document, so repeated sends of the same document carry the
            // same value.
            var meta = new Dictionary<string, string>
            {
                ["host"] = "rhino",
                ["units"] = doc.ModelUnitSystem.ToString(),
                ["link_id"] = GetOrCreateLinkId(doc),
                ["bbox_x"] = FormatNumber(diag.X), ["bbox_y"] = FormatNumber(diag.Y), ["bbox_z"] = FormatNumber(diag.Z)
            };
            var vp = doc.Views?.ActiveView?.ActiveViewport;    // null-sicher
            if (vp != null)
            {
                meta["cam_loc"] = FormatPoint(vp.CameraLocation);
                meta["cam_tgt"] = FormatPoint(vp.CameraTarget);
                meta["lens_mm"] = FormatNumber(vp.Camera35mmLensLength);
            }

            // A document named "Haus Süd.3dm" becomes "Haus_Sued", then "_" and a local
            // yyyy-MM-dd_HHmm stamp, then ".3dm". Two sends in the same minute therefore get the
            // same name.
            var filename = SanitizeFileBase(string.IsNullOrWhiteSpace(doc.Name) ? "RhinoModell" : Path.GetFileNameWithoutExtension(doc.Name))
                           + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".3dm";
            var server = BridgeSettings.ServerUrl;
            // n counts baked leaf geometries, so a single instance with five visible members adds
            // five.
            RhinoApp.WriteLine($"MIDANIX: Sende {n} sichtbare Objekte ({bytes.Length / 1024} KB) an {server} ...");
            var id = HandoverApiClient.Ingest(server, "model", bytes, filename, meta);
            if (id == null) return Result.Failure;

            Deliver(server, id, newWindow);
            return Result.Success;
        }

        // Blatt rekursiv in Welt-Koordinaten aufloesen.
        //  - Instanzen werden MIT ihrer InstanceXform transformiert.
        //  - Pro-Komponenten-Layer: ByObject und ByParent auf Pfad-Ebene aufgeloest.
        private static void BakeObject(RhinoDoc doc, File3dm f, RhinoObject ro, Transform xform,
                                        int inheritLayer, bool fromInstance, ref BoundingBox bbox, ref int n)
        {
            // xform is the combined world transform of all enclosing instances, and inheritLayer
            // is the layer resolved at the nearest enclosing level; the recursion ends at
            // non-instance geometry.
            if (ro == null || ro.Geometry == null) return;

            if (ro is InstanceObject io)
            {
                var def = io.InstanceDefinition;
                if (def == null) return;
                // The outer transform is multiplied on the left, so a member is first placed by
                // the innermost instance and then by each enclosing one.
                var t2 = Transform.Multiply(xform, io.InstanceXform);
                // An instance with a negative layer index passes its inherited layer on to its
                // members.
                int instLayer = ro.Attributes.LayerIndex >= 0 ? ro.Attributes.LayerIndex : inheritLayer;

                var subObjs = def.GetObjects();
                if (subObjs == null) return;
                foreach (var so in subObjs)
                {
                    if (so == null || so.Geometry == null) continue;
                    if (!LayerVisible(doc, so.Attributes.LayerIndex)) continue;
                    // fromInstance true makes the members get fresh attributes instead of copies.
                    BakeObject(doc, f, so, t2, instLayer, true, ref bbox, ref n);
                }
                return;
            }

            // The geometry is duplicated so that transforming it never moves the document's own
            // object.
            var g = ro.Geometry.Duplicate();
            // Geometry that cannot take the transform is left out rather than exported in the wrong
            // place.
            if (!xform.IsIdentity)
                try { if (!g.Transform(xform)) return; } catch { return; }

            ObjectAttributes a;
            if (fromInstance)
            {
                // A member keeps only its layer and name. A layer index of 0 or less takes the
                // instance layer, so a member on layer 0 inside an instance on layer 5 is written
                // to layer 5.
                a = new ObjectAttributes
                {
                    LayerIndex = ro.Attributes.LayerIndex > 0 ? ro.Attributes.LayerIndex : inheritLayer
                };
                if (!string.IsNullOrEmpty(ro.Attributes.Name)) a.Name = ro.Attributes.Name;
            }
            else
            {
                // A top-level object keeps all of its attributes; only the layer is replaced when
                // its index is 0 or negative.
                a = ro.Attributes.Duplicate();
                // ByParent/ByLayer objects (layer index 0 or negative) are resolved
                // explicitly to the parent layer.
                if (a.LayerIndex <= 0)
                    a.LayerIndex = inheritLayer;
            }

            // An object whose geometry type the file table cannot store is neither counted nor added to
            // the box.
            try { AddBakedGeometry(f, g, a); } catch (NotSupportedException) { return; }
            // A failure while growing the box is ignored; the object is still counted.
            try { bbox.Union(g.GetBoundingBox(true)); } catch { }
            n++;
        }

        // Nativ addGeometry (kein STL-Weg)
        private static void AddBakedGeometry(File3dm f, GeometryBase g, ObjectAttributes a)
        {
            // Extrusion is matched before Surface, so extrusions are written with AddExtrusion.
            // Point is fully qualified because System.Drawing also defines Point.
            switch (g)
            {
                case Brep b:        f.Objects.AddBrep(b, a);              break;
                case Extrusion e:   f.Objects.AddExtrusion(e, a);         break;
                case Mesh m:        f.Objects.AddMesh(m, a);              break;
                case Curve c:       f.Objects.AddCurve(c, a);             break;
                case Surface s:     f.Objects.AddSurface(s, a);           break;
                case Rhino.Geometry.Point p:       f.Objects.AddPoint(p.Location, a);    break;
                case PointCloud pc: f.Objects.AddPointCloud(pc, a);       break;
                // The general Add takes SubD, hatches, text dots and linear and angular dimensions;
                // it throws NotSupportedException for the annotation types handled here first.
                case TextEntity t:  f.Objects.AddText(t.PlainText, t.Plane, t.TextHeight, t.Font.FaceName, t.IsAllBold(), t.IsAllItalic(), t.Justification, a); break;
                // The leader is rebuilt from its text, plane and 2D points only.
                case Leader l:      f.Objects.AddLeader(l.PlainText, l.Plane, l.Points2D, a); break;
                case RadialDimension r:   f.Objects.AddRadialDimension(r, a);   break;
                case OrdinateDimension o: f.Objects.AddOrdinateDimension(o, a); break;
                // Any other type goes to the general Add; a NotSupportedException thrown there
                // reaches BakeObject, which drops the object.
                default:            f.Objects.Add(g, a);                  break;
            }
        }

        // Layer UND alle Elternlayer sichtbar?
        private static bool LayerVisible(RhinoDoc doc, int idx)
        {
            // An out-of-range index gives no layer and counts as visible. Otherwise the parent
            // chain is walked upward, and any hidden layer returns false: a visible child under a
            // hidden parent gives false.
            var tbl = doc.Layers;
            var layer = (idx >= 0 && idx < tbl.Count) ? tbl[idx] : null;
            int guard = 0;
            // The guard stops the walk after 64 levels, and the layer then counts as visible.
            while (layer != null && guard++ < 64)
            {
                if (!layer.IsVisible) return false;
                var parentId = layer.ParentLayerId;
                // An empty parent id marks a root layer, which ends the walk.
                if (parentId == Guid.Empty) break;
                // A parent id that is not found yields null, which ends the loop with true.
                layer = tbl.FindId(parentId);
            }
            return true;
        }

        private static void Deliver(string server, string id, bool newWindow)
        {
            if (newWindow)
            {
                HandoverApiClient.OpenNewWindow(server, id);
                RhinoApp.WriteLine("MIDANIX: uebergeben -> neues Browserfenster.");
            }
            else
            {
                HandoverApiClient.SendToApp(server, id);
                RhinoApp.WriteLine("MIDANIX: uebergeben -> offener MIDANIX-Canvas (bzw. Browser-Tab, falls keine App).");
            }
        }

        private static string GetOrCreateLinkId(RhinoDoc doc)
        {
            // The id is kept in the document's string table under a fixed key and is created on
            // the first model send.
            var id = doc.Strings.GetValue("ZalnoRo.LinkId");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                doc.Strings.SetString("ZalnoRo.LinkId", id);
            }
            return id;
        }

        private static string SanitizeFileBase(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "RhinoModell";
            // Umlauts and ß are transliterated first so that the regex does not turn them into
            // underscores.
            s = s.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
                 .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue").Replace("ß", "ss");
            // Each run of other characters becomes a single underscore, then outer underscores are
            // trimmed: "  Plan (v2)" becomes "_Plan_v2_" and then "Plan_v2".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[^A-Za-z0-9._-]+", "_").Trim('_');
            // A name that is reduced to nothing falls back to the default base name.
            return string.IsNullOrEmpty(s) ? "RhinoModell" : s;
        }

        // Invariant-Formatierung: Parse-Seite (meta + app) ist Invariant-angewiesen.
        private static string FormatNumber(double d) => d.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The point is written as "x,y,z", for example "1.5,0,2"; with the invariant culture, a
        /// comma never appears as a decimal separator.
        /// </summary>
        private static string FormatPoint(Point3d p) => FormatNumber(p.X) + "," + FormatNumber(p.Y) + "," + FormatNumber(p.Z);
    }
}
