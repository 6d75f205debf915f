/*
 * Wraps a stream in a text writer whose Encoding property reports UTF-8.
 */
using System.Text;
using System.IO;

namespace GarvoTia
{
  class UTF8Writer : StreamWriter
  {
    /// <summary>
    /// Only the reported value changes; written bytes follow the base constructor's encoding.
    /// </summary>
    public override Encoding Encoding
    {
        get
        {
            return System.Text.Encoding.UTF8;
        }
    }

    public UTF8Writer(Stream stream) : base(stream)
    {
    }
  }
}
