using System;

namespace Dalnovik.Adx.CsvParser
{
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("Coco/R", "20070906")]
    internal sealed class FatalError : Exception
    {
        public FatalError(string m)
          : base(m)
        { }

        public FatalError(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
          : base(info, context)
        { }
    }
}
