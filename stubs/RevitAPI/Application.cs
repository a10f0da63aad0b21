// Stand-in for Revit (Autodesk.Revit.ApplicationServices and .Attributes). Not Revit: the host sets
// the version and language it reports; documents are read from the stand-in's JSON files.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1, English_USA = 0, German = 1, Spanish = 2, French = 3, Italian = 4, Dutch = 5,
        Chinese_Simplified = 6, Chinese_Traditional = 7, Japanese = 8, Korean = 9, Russian = 10,
        Czech = 11, Polish = 12, Hungarian = 13, Brazilian_Portuguese = 14, English_GB = 15,
    }

    public class ControlledApplication
    {
        /// <summary>Stand-in only: the host says which version and language it runs.</summary>
        public ControlledApplication(string versionNumber = "2025", LanguageType language = LanguageType.English_USA)
        {
            VersionNumber = versionNumber;
            Language = language;
        }

        public string VersionNumber { get; }
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public LanguageType Language { get; }
    }

    public class Application
    {
        /// <summary>Stand-in only: the host says which version it runs.</summary>
        public Application(string versionNumber = "2025") { VersionNumber = versionNumber; }

        public string VersionNumber { get; }
        public string VersionName => "Autodesk Revit " + VersionNumber;

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
            => Document.Read(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath), this);

        public Document OpenDocumentFile(string fileName) => Document.Read(fileName, this);
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
