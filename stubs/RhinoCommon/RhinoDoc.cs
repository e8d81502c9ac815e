// Stand-in for Rhino's document (RhinoCommon): not Rhino itself. The model is read from a .3dm with
// Rhino3dm; the view has the file's first camera, and a renderer is not rebuilt: captures are blank.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private readonly File3dm file;

        /// <summary>Opens the model at path, or an empty untitled document when path is null.</summary>
        internal RhinoDoc(string path)
        {
            file = path == null ? new File3dm() : File3dm.Read(path) ?? throw new IOException("Cannot read " + path);
            Name = path == null ? string.Empty : Path.GetFileName(path);
            Layers.AddRange(file.AllLayers);

            var all = file.Objects.Select(o => o.Geometry is InstanceReferenceGeometry
                    ? new InstanceObject { Geometry = o.Geometry, Attributes = o.Attributes }
                    : new RhinoObject { Geometry = o.Geometry, Attributes = o.Attributes })
                .ToDictionary(o => o.Attributes.ObjectId);
            var definitions = file.AllInstanceDefinitions.ToDictionary(d => d.Id,
                d => new InstanceDefinition(d.GetObjectIds().Where(all.ContainsKey).Select(id => all[id]).ToArray()));
            foreach (var instance in all.Values.OfType<InstanceObject>())
                definitions.TryGetValue(((InstanceReferenceGeometry)instance.Geometry).ParentIdefId, out instance.definition);
            Objects.AddRange(all.Values.Where(o => !o.Attributes.IsInstanceDefinitionObject));

            var viewport = file.AllViews.Count > 0 ? file.AllViews[0].Viewport : null;
            if (viewport == null)
            {
                viewport = new ViewportInfo();
                viewport.ChangeToPerspectiveProjection(50, true, 50);
                viewport.SetCameraLocation(new Point3d(100, -100, 100));
                viewport.SetCameraDirection(new Vector3d(-1, 1, -1));
                viewport.TargetPoint = Point3d.Origin;
            }
            Views = new ViewTable { ActiveView = new RhinoView(viewport) };
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        /// <summary>File name of the model, e.g. Haus.3dm; empty for an untitled document.</summary>
        public string Name { get; }
        public UnitSystem ModelUnitSystem => file.Settings.ModelUnitSystem;
        public LayerTable Layers { get; } = new LayerTable();
        /// <summary>Top-level objects only; block members are reached through their definitions.</summary>
        public ObjectTable Objects { get; } = new ObjectTable();
        public File3dmStringTable Strings => file.Strings;
        public ViewTable Views { get; }
    }
}

namespace Rhino.DocObjects
{
    public sealed class LayerTable : List<Layer>
    {
        public Layer FindId(Guid layerId) => Find(layer => layer.Id == layerId);
    }

    public sealed class ObjectTable : List<RhinoObject> { }

    public class RhinoObject
    {
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden;
    }

    public sealed class InstanceObject : RhinoObject
    {
        internal InstanceDefinition definition;
        public InstanceDefinition InstanceDefinition => definition;
        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    public sealed class InstanceDefinition
    {
        private readonly RhinoObject[] objects;
        internal InstanceDefinition(RhinoObject[] objects) { this.objects = objects; }
        public RhinoObject[] GetObjects() => objects;
    }

    public sealed class ViewTable
    {
        public RhinoView ActiveView { get; internal set; }
    }
}

namespace Rhino.Display
{
    public sealed class RhinoView
    {
        private readonly ViewportInfo viewport;
        internal RhinoView(ViewportInfo viewport) { this.viewport = viewport; ActiveViewport = new RhinoViewport(viewport); }

        public RhinoViewport ActiveViewport { get; }

        /// <summary>A blank bitmap of the view's size: nothing is rendered.</summary>
        public Bitmap CaptureToBitmap()
        {
            var port = viewport.ScreenPort;
            var bitmap = new Bitmap(Math.Max(port.Width, 1), Math.Max(port.Height, 1));
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.Clear(Color.White);
            return bitmap;
        }
    }

    public sealed class RhinoViewport
    {
        private readonly ViewportInfo viewport;
        internal RhinoViewport(ViewportInfo viewport) { this.viewport = viewport; }

        public Point3d CameraLocation => viewport.CameraLocation;
        public Point3d CameraTarget => viewport.TargetPoint;
        public double Camera35mmLensLength => viewport.Camera35mmLensLength;
    }
}
