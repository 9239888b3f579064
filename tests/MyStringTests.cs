using NaTools.Tools;
using Xunit;

public class MyStringTests
{
    [Fact]
    public void EncryptDecryptRoundTrip()
    {
        string s = "uid=1&name=测试";
        Assert.NotEqual(s, MyString.Encrypt(s));
        Assert.Equal(s, MyString.Decrypt(MyString.Encrypt(s)));
    }

    [Fact]
    public void StringMd5IsLowerHex()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MyString.GetStringMd5("abc"));
    }
}
