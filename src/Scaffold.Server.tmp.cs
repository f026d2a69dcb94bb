namespace DallaTec.Data;
// 临时占位，写好真类后删除本文件
public static partial class StudioServer { public class QaItem { } }
