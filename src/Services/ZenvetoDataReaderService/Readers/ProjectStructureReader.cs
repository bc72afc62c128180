/*
 * Rebuilds a layer group from a Group element in imported data and moves its listed children into
 * it. The group's Guid from the file is looked up in the context's translation table. An existing
 * mapped layer is reused, and it must be a group. Otherwise a new group is created under the
 * context's target group and recorded in the table and in the list of created layers. Child Guids
 * are also translated through the table. A child that cannot be found is logged and skipped, while
 * any other failure makes the whole element report false.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class ProjectStructureReader : ZenvetoDataReaderBase
    {
        /// <summary>
        /// Counts every Group element this reader instance handles, even named ones, so default
        /// names run Group_0, Group_1 and so on.
        /// </summary>
        private int unnamedCounter;

        private ILayersManagerService layersManagerService => MapsServices.GetService<ILayersManagerService>();

        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            if (xmlNode.NamespaceURI != string.Empty || xmlNode.LocalName != "Group")
            {
                return false;
            }

            // The default name is kept if Name is absent, and it also appears in the failure log.
            var groupName = $"Group_{unnamedCounter++}";

            try
            {
                groupName = Read(@"Name", xmlNode, context, groupName);
                var groupGuid = Read<Guid>(@"Guid", xmlNode, context);

                // Children are read before the group exists; they are only looked up later, so
                // they must already be in the translation table.
                var childrenGuids = ImportChildren(xmlNode, groupName, context);

                ILayerGroup layerGroup;
                if (context.GuidTranslationTable.ContainsKey(groupGuid))
                {
                    layerGroup = layersManagerService.FindLayer(context.GuidTranslationTable[groupGuid]) as ILayerGroup;
                    if (layerGroup == null)
                    {
                        // Thrown into the catch below, so a mapped Guid that points to a non-group
                        // layer makes TryRead return false.
                        throw new XmlException(string.Format("Layer for guid {0} is not a group", groupGuid));
                    }
                } 
                else
                {
                    layerGroup = layersManagerService.CreateLayerGroup(groupName, context.TargetGroup);
                    // Recording the mapping lets a later element that names this Guid find the
                    // same group instead of creating another.
                    context.GuidTranslationTable.Add(groupGuid, layerGroup.Guid);
                    context.CreatedLayersGuids.Add(layerGroup.Guid);
                }                

                if (childrenGuids != null && childrenGuids.Count > 0)
                {
                    foreach (var childGuid in childrenGuids)
                    {
                        ILayer childLayer = null;

                        if (context.GuidTranslationTable.ContainsKey(childGuid))
                        {
                            var childLayerGuid = context.GuidTranslationTable[childGuid];
                            childLayer = layersManagerService.FindLayer(childLayerGuid);
                        }

                        if (childLayer != null)
                        {
                            // Each child is inserted at index 0, so the last listed child ends at
                            // index 0 of the group.
                            layersManagerService.MoveLayer(childLayer, layerGroup, 0);
                        }
                        else
                        {
                            Log.Error(($"Cannot find layer for guid {childGuid}"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to import group {groupName}", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null rather than an empty list when the group has no Child elements.
        /// </summary>
        private List<Guid> ImportChildren(XmlNode groupNode, string groupName, IZenvetoDataReaderContext context)
        {
            var childrenNodes = groupNode.SelectNodes(@"Child");

            if (childrenNodes == null || childrenNodes.Count == 0)
            {
                return null;
            }

            var childrenGuids = new List<Guid>();

            foreach (XmlNode childNode in childrenNodes)
            {
                Guid childGuid;
                // On a parse failure TryParse leaves Guid.Empty, which is still added. That entry
                // is later not found in the table and logged again as missing.
                if (!Guid.TryParse(childNode.InnerText, out childGuid))
                {
                    Log.Error($"Cannot read child guid in group {groupName}");
                }

                childrenGuids.Add(childGuid);
            }

            return childrenGuids;
        }
    }
}
