/*
 * Marks a property as one field of a binary record, giving its display name, byte length, format
 * label and whether its length is dynamic.
 */
using System;

namespace CommonLib.Support
{
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldAttribute : Attribute
    {
        public string Name { get; }
        public int Length { get; }
        public string Format { get; }
        /// <summary>
        /// When true, ParseCertificate treats Length as the byte count of all the other fields and
        /// gives this field whatever remains.
        /// </summary>
        public bool IsDynamicLength { get; set; }

        public FieldAttribute(string name, int length, string format, bool isDynamicLength)
        {
            Name = name;
            Length = length;
            Format = format;
            IsDynamicLength = isDynamicLength;
        }
    }
}
