/*
 * Checks the text cleanup done before speech synthesis: dates, prices and percentages are
 * rewritten as spoken Chinese, and flagged words are either replaced or reported, with null when
 * none is found.
 */
using DallaTec.Data;
using Xunit;

namespace DallaTec.Tests;

// 话术合成前的文本处理：数字读法、违规词替换
public class SpeechTextTests
{
    [Fact]
    public void NumbersAreSpokenAsChineseBeforeSynthesis()
    {
        var s = SpeechNumbers.Apply("2024-05-01 开播，价格 1,299 元");
        Assert.Contains("二零二四年五月一日", s);
        Assert.DoesNotContain("1,299", s);
        Assert.Equal("好评率百分之九十八点五", SpeechNumbers.Apply("好评率98.5%"));
    }

    [Fact]
    public void ComplianceWordsAreReplacedAndFound()
    {
        Assert.Equal("大家", ComplianceWords.Fix("家人们"));
        Assert.Equal("包邮", ComplianceWords.Find("今天全场包邮"));
        Assert.Null(ComplianceWords.Find("今天到店自提"));
    }
}
