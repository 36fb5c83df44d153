using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Management.Automation;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Lets the -ADComputer parameter take computer names, directory entries and ADComputer
    /// objects, alone or in arrays, as they come from the command line or the pipeline. A name is
    /// looked up in the directory by name, DNS host name or distinguished name. The note
    /// properties of a PSObject (e.g. from a custom property file) stay with its computer.
    /// </summary>
    public sealed class StringToADComputerAttribute : ArgumentTransformationAttribute
    {
        public override object Transform(EngineIntrinsics engineIntrinsics, object inputData)
        {
            if (inputData == null)
            {
                return null;
            }

            var computers = new List<ADComputer>();
            AddComputers(computers, inputData);
            return computers.ToArray();
        }

        private static void AddComputers(List<ADComputer> computers, object inputData)
        {
            var psObject = inputData as PSObject;
            if (psObject != null)
            {
                var computer = psObject.BaseObject as ADComputer;
                if (computer != null)
                {
                    computer.SetPSProperties(psObject.Properties);
                    computers.Add(computer);
                }
                else
                {
                    AddComputers(computers, psObject.BaseObject);
                }
            }
            else if (inputData is ADComputer)
            {
                computers.Add((ADComputer)inputData);
            }
            else if (inputData is string)
            {
                computers.Add(new ADComputer((string)inputData));
            }
            else if (inputData is DirectoryEntry)
            {
                computers.Add(new ADComputer((DirectoryEntry)inputData));
            }
            else if (inputData is IEnumerable)
            {
                foreach (object item in (IEnumerable)inputData)
                {
                    AddComputers(computers, item);
                }
            }
            else
            {
                throw new ArgumentException("Cannot convert " + inputData.GetType().Name + " to an ADComputer.");
            }
        }
    }
}
