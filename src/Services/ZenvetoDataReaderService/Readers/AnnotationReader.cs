/*
 * Turns one top-level Annotation element into an annotation layer in the import's target group.
 * Geometry comes from a Shape child when one can be read, and otherwise from flat Position, Width,
 * Height, Angle and IsEllipse fields. The file GUID is recorded against the new layer's GUID in
 * the shared context, and the layer is listed in the import result. Any failure is logged and
 * reported as false rather than thrown, so one bad annotation does not stop the import.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Utils.ZenvetoImageMatrix;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using System;
using System.Xml;
using Color = System.Drawing.Color;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class AnnotationReader : ZenvetoDataReaderBase
    {
        /// <summary>
        /// Must equal the service's CoreNamespace exactly, because TryRead compares NamespaceURI
        /// with ordinal string equality.
        /// </summary>
        private const string mapsNamespace = "http://www.thermofisher.com/schemas/maps";

        private ILayersManagerService layersManagerService
        {
            get
            {
                return MapsServices.GetService<ILayersManagerService>();
            }
        }

        private readonly Length defaultStageX = Length.FromMicrometers(0);
        private readonly Length defaultStageY = Length.FromMicrometers(0);
        private readonly Length defaultStageZ = Length.FromMicrometers(0);
        private readonly System.Windows.Media.Color defaultColor = System.Windows.Media.Colors.White;

        /// <summary>
        /// Lives as long as this reader instance, which the service creates once. Fallback names
        /// therefore keep counting across every annotation it is handed, including ones that later
        /// fail.
        /// </summary>
        private int unnamedCounter = 0;

        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            // Returning false lets the service's ReadNode offer the node to the next root reader.
            if (xmlNode.NamespaceURI != mapsNamespace ||
                xmlNode.LocalName != "Annotation")
                return false;

            // Built before the try so the catch can log a name. For example, the first element to
            // reach this line is named "Annotation_0" unless a Name child replaces it.
            var name = "Annotation_" + unnamedCounter++;
            try
            {
                name = Read<string>("Name", xmlNode, context, name);
                // Guid and Color are read with no default, unlike Name, Visible and Notes.
                var guid = Read<Guid>("Guid", xmlNode, context);
                var visible = Read<bool>("Visible", xmlNode, context, true);
                var color = Read<System.Windows.Media.Color>("Color", xmlNode, context);
                var notes = Read<string>("Notes", xmlNode, context, string.Empty);

                Position position;
                Length width;
                Length height;
                Angle angle;
                bool isEllipse;
                // A readable Shape takes priority, and the flat fields are used only without one.
                // In that case Width and Height default to 0 micrometers, and Angle to 0 degrees.
                if (TryRead<Shape>("Shape", xmlNode, context, out var shape))
                {
                    position = shape.Position;
                    width = shape.Width;
                    height = shape.Height;
                    angle = shape.Angle;
                    isEllipse = shape.IsEllipse;
                }
                else
                {
                    position = Read<ZenvetoPosition>("Position", xmlNode, context).StagePosition;
                    width = Length.FromMicrometers(Read("Width", xmlNode, context, 0d));
                    height = Length.FromMicrometers(Read("Height", xmlNode, context, 0d));
                    angle = Angle.FromDegrees(Read("Angle", xmlNode, context, 0d));
                    isEllipse = Read("IsEllipse", xmlNode, context, false);
                }

                // A GUID repeated in the file fails the annotation before its layer is created.
                if (context.GuidTranslationTable.ContainsKey(guid))
                    throw new XmlException($"Guid {guid} of annotation {name} is already imported");

                var layer = layersManagerService.CreateAnnotationLayer(name, context.TargetGroup,
                    position, angle, width, height, null, false);
                layer.Visible = visible;
                layer.IsEllipse = isEllipse;
                // Copies the WPF color read from the file into the System.Drawing color the layer
                // takes, one channel at a time.
                layer.Color = Color.FromArgb(color.A, color.R, color.G, color.B);
                layer.Notes = notes;

                context.GuidTranslationTable.Add(guid, layer.Guid);
                context.CreatedLayersGuids.Add(layer.Guid);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to import annotation " + name, ex);
                return false;
            }

            return true;
        }
    }
}
