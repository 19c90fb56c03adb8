// Stand-in for the Pr22 document-reader SDK: scanner, engine and e-card tasks. The stand-in
// runs every task at once, so a TaskControl is always finished.
using System.Collections.Generic;
using Pr22.ECardHandling;
using Pr22.Imaging;
using Pr22.Processing;

namespace Pr22.Task
{
    public class DocScannerTask
    {
        internal readonly List<Light> Lights = new List<Light>();

        public DocScannerTask Add(Light light)
        {
            Lights.Add(light);
            return this;
        }
    }

    public class EngineTask
    {
        internal readonly List<FieldReference> Fields = new List<FieldReference>();

        public EngineTask Add(FieldSource source, FieldId id)
        {
            return Add(new FieldReference(source, id));
        }

        public EngineTask Add(FieldReference field)
        {
            Fields.Add(field);
            return this;
        }
    }

    public class FreerunTask
    {
        public static FreerunTask Detection()
        {
            return new FreerunTask();
        }
    }

    public class ECardTask
    {
        internal readonly List<FileId> Files = new List<FileId>();

        public ECardTask Add(FileId file)
        {
            Files.Add(file);
            return this;
        }
    }

    public class TaskControl
    {
        public void Wait() { }

        public void Stop() { }

        /// <summary>0: the task has finished.</summary>
        public int GetState()
        {
            return 0;
        }
    }
}
