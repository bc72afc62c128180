/*
 * Carries the lists behind a refused XLEF or XLCF import: the input files whose references lead to
 * unsupported XLIF files, and the paths of those XLIF files.
 */
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Services.DataImportService.Importers.XLEF
{
    public class XlefFormatImportException : Exception
    {
        public List<string> UnsupportedImportedFiles { get; }
        public List<string> UnsupportedXlifFiles { get; }

        public XlefFormatImportException(List<string> importedFiles, List<string> unsupportedXlifFiles)
        {
            this.UnsupportedImportedFiles = importedFiles;
            this.UnsupportedXlifFiles = unsupportedXlifFiles;
        }
    }
}
