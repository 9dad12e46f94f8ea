/*
 * Holds one free string tag and one integer tag, with no behavior of its own.
 */
using System.Windows;
using Microsoft.Live;
using System.IO.IsolatedStorage;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace LANDAVEL
{
    public class TempItem
    {
        public string stag { get; set; }
        public int itag { get; set; }
    }
}
