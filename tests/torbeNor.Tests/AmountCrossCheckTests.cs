/*
 * Checks that AmountCrossCheck.Check, given page-and-text pairs, reports only the amount whose
 * Thai words disagree with its figures: page 2's 1,500.00, whose words give 1,400.
 */
using TorbeNor.Services;

namespace TorbeNor.Tests;

public sealed class AmountCrossCheckTests
{
    [Fact]
    public void AThaiAmountInWordsThatDisagreesWithTheFiguresIsFlagged()
    {
        var found = AmountCrossCheck.Check([
            (1, "รวมเป็นเงิน 12,500.50 บาท (หนึ่งหมื่นสองพันห้าร้อยบาทห้าสิบสตางค์)"),
            (2, "รวมเป็นเงิน 2,500,000 บาท (สองล้านห้าแสนบาทถ้วน)\nค่าบริการ 1,500.00 บาท (หนึ่งพันสี่ร้อยบาทถ้วน)"),
        ]);

        var wrong = Assert.Single(found);
        Assert.Equal(2, wrong.Page);
        Assert.Equal("1,500.00", wrong.Figure);
        Assert.Equal(1400m, wrong.WordsValue);
    }
}
