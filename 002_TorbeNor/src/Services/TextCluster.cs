namespace TorbeNor.Services;

/// <summary>
///     HarfBuzz 가 출력한 글리프 하나에 대응하는 텍스트 클러스터입니다.
///     문자 리스트(<paramref name="Text" />), 슬롯의 폭(<paramref name="AdvanceEm" />) 으로 구성됩니다.
/// </summary>
/// <param name="Text">생성된 문자열입니다.</param>
/// <param name="AdvanceEm">폰트 폭(em 단위)입니다.</param>
public readonly record struct TextCluster(string Text, double AdvanceEm);
