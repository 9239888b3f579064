/*
 * Checks that two ResourceUiText strings match the expected Chinese text.
 */
using NaUiData;
using Xunit;

public class NaUiDataTests
{
    [Fact]
    public void UiTextComesFromTheShippedResource()
    {
        Assert.Equal("登录", ResourceUiText.Login);
        Assert.Equal("确定要退出吗？", ResourceUiText.MB_TXT_SURE_EXIT);
    }
}
