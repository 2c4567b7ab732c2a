/*
 * Stand-in for the host API's document (Rhino.RhinoDoc): one active document with its tables,
 * units and tolerances, and the document events the plug-in hooks. Undo records are no-ops. Model
 * files are written in the stand-in's own text form: a header, then one line per object as _List
 * shows it.
 */
using System;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        public DocumentOpenEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
        /// <summary>
        /// Merge and Reference are always false in this stub; in RhinoCommon they tell whether the
        /// open merges into or references from the current model.
        /// </summary>
        public bool Merge => false;
        public bool Reference => false;
    }

    public class RhinoDoc
    {
        static uint s_serial;
        public static RhinoDoc ActiveDoc { get; private set; }

        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;

        RhinoDoc()
        {
            RuntimeSerialNumber = ++s_serial;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Groups = new GroupTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Layers.Reset();
        }

        /// <summary>Makes a new empty document (units mm, absolute tolerance 0.001) and makes it active.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            UI.EtoHeadless.Start();
            var d = new RhinoDoc();
            ActiveDoc = d;
            NewDocument?.Invoke(null, new DocumentEventArgs(d));
            ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(d));
            return d;
        }

        /// <summary>Empties the document: objects, groups and layers back to the new state.</summary>
        public void Clear()
        {
            Objects.Clear(); Groups.Clear(); Layers.Reset(); DimStyles.Reset(); Linetypes.Reset(); InstanceDefinitions.Clear(); Fonts.Clear();
            Path = null; Modified = false;
        }

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public LinetypeTable Linetypes { get; } = new LinetypeTable();
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public FontTable Fonts { get; } = new FontTable();
        public ViewTable Views { get; } = new ViewTable();
        public string Path { get; set; }
        public string Name => Path == null ? "" : System.IO.Path.GetFileName(Path);
        public bool Modified { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public bool ModelSpaceAnnotationScalingEnabled { get; set; } = true;

        /// <summary>The name of the model (or page) unit system: "millimeters", "Millimeter", "mm", ...</summary>
        public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
        {
            // Only the model unit system is read here and modelUnits is ignored, unlike
            // RhinoCommon, which names the page unit system when it is false.
            var u = ModelUnitSystem;
            string name;
            if (abbreviate)
                name = u == UnitSystem.Millimeters ? "mm" : u == UnitSystem.Centimeters ? "cm" : u == UnitSystem.Meters ? "m" : u == UnitSystem.Inches ? "in" : u == UnitSystem.Feet ? "ft" : "";
            else
            {
                name = u == UnitSystem.None ? "none" : u.ToString().ToLowerInvariant();
                if (singular && name.EndsWith("s")) name = name.Substring(0, name.Length - 1);
                if (singular && name == "feet") name = "foot";
            }
            return capitalize && name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        }

        /// <summary>
        /// WriteFile reads only WriteSelectedObjectsOnly from its options, and ExportSelected
        /// ignores both its options and the file extension, while RhinoCommon picks the export
        /// format from the extension.
        /// </summary>
        public bool WriteFile(string path, Rhino.FileIO.FileWriteOptions options) => WriteText(path, options != null && options.WriteSelectedObjectsOnly);
        public bool ExportSelected(string path, Rhino.Collections.ArchivableDictionary options) => WriteText(path, true);
        bool WriteText(string path, bool selectedOnly)
        {
            var lines = new System.Collections.Generic.List<string> { "host stand-in model, text form (not a binary model file)" };
            foreach (var o in Objects)
                if (!selectedOnly || o.IsSelected(false)) lines.Add(Rhino.Runtime.HostCommandLine.Describe(o, this));
            try { System.IO.File.WriteAllLines(path, lines); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// No undo is recorded: the serial number is always 1 and ending always succeeds, unlike
        /// RhinoCommon, where these calls bracket real undo steps.
        /// </summary>
        public uint BeginUndoRecord(string description) => 1;
        public bool EndUndoRecord(uint sn) => true;
        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        internal void RaiseAdd(RhinoObject o) { Modified = true; AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
        internal void RaiseDelete(RhinoObject o) { Modified = true; DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
        internal void RaiseReplace(RhinoObject o) { Modified = true; ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(o)); }
        internal void RaiseModifyAttributes(RhinoObject o, ObjectAttributes oldA, ObjectAttributes newA)
        { Modified = true; ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o, oldA, newA)); }
        internal void RaiseLayer(LayerTableEventType t, int index) => LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, t, index));
    }
}

namespace Rhino.DocObjects
{
    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        public RhinoReplaceObjectEventArgs(RhinoObject o) { NewRhinoObject = o; }
        public RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => NewRhinoObject.Id;
    }
}
