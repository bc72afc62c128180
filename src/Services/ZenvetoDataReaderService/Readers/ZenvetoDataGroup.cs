/*
 * Holds a group's Guid, name and child Guids; the child list starts empty and cannot be replaced.
 */
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class ZenvetoDataGroup
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public List<Guid> ChildrenGuids { get; } = new List<Guid>();
    }
}
