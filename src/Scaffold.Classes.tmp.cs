namespace DallaTec.Data;
// 临时占位，写好真类后删除本文件
public static class FactGuard { public enum GuardCategory { Tuangou, Ecommerce, Entertainment, General } }
public static class EmotionMarkup { public class Seg { } }
