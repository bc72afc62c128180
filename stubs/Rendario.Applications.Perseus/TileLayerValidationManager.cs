// Stand-in for the host application's tile layer validation: keeps the errors found in each tile
// layer, by layer Guid, and tells when they change.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus
{
    public class ValidationError : IValidationError
    {
        public ValidationError(string message) { Message = message; }

        public string Message { get; }
    }

    public class TileLayerValidationManager : ITileLayerValidationManager
    {
        public Dictionary<Guid, List<IValidationError>> ErrorsByTilesets { get; } = new Dictionary<Guid, List<IValidationError>>();

        public event EventHandler TileLayersErrorsChanged;

        /// <summary>Replaces the errors of a tile layer; none removes its entry.</summary>
        public void SetErrors(Guid tileLayerGuid, IEnumerable<IValidationError> errors)
        {
            var list = new List<IValidationError>(errors);
            if (list.Count == 0)
                ErrorsByTilesets.Remove(tileLayerGuid);
            else
                ErrorsByTilesets[tileLayerGuid] = list;
            TileLayersErrorsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
