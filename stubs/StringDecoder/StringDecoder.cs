// Stand-in for the decoder of the VelmeVo program's hidden strings (StringDecoder.Get(n) in
// 002_VelmeVo/src/VelmeVo/Pages/StartGamePage.3.cs). The hidden strings are not decoded: every
// call returns the empty string, so the steps that use them stay dark (see README).
namespace VelmeVo
{
    internal static class StringDecoder
    {
        public static string Get(int index)
        {
            return "";
        }
    }
}
