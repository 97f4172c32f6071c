/*
 * Holds one dumped object's name and type with the errors and warnings collected for it.
 */
using System;
using System.Collections.Generic;

namespace psadumpagent
{
    public class DumpStatusErros
    {
        public string objectName;
        public string objectType;
        public List<Exception> errors = new List< Exception >();
        public List<Exception> warnings = new List<Exception>();
    }
}
