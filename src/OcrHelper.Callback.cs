using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenCaptureAnswer
{
    public partial class OcrHelper
    {
        /// <summary>
        /// Called by wcocr.dll with the NUL-terminated UTF-8 JSON text of the result. The text is
        /// copied before returning, since the native buffer is not kept after the call.
        /// </summary>
        private void OcrResultHandler(IntPtr result)
        {
            int length = 0;
            while (Marshal.ReadByte(result, length) != 0)
            {
                length++;
            }

            var bytes = new byte[length];
            Marshal.Copy(result, bytes, 0, length);
            _ocrResult = Encoding.UTF8.GetString(bytes);
            _resultReceived = true;
        }
    }
}
