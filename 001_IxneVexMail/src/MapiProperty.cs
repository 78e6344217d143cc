using System;
namespace IxneVexMail
{
    internal class MapiProperty
    {
        public byte[] Data;

        public OptionKind Type;

        public FieldCode Tag;
    }
}
