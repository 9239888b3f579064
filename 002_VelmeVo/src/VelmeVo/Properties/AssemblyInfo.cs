using System.Runtime.CompilerServices;

// 测试只调用不含WPF类型的更新步骤（UpdateFileService等internal类）
[assembly: InternalsVisibleTo("Tests")]
