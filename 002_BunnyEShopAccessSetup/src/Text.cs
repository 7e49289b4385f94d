/*
 * Holds the setup tool's version string and all of its user-facing text as compile-time constants,
 * in Chinese. The text covers the console menu, folder selection, and result and error reports.
 * Neither class contains any logic.
 */
namespace BunnyEShopAccess.Setup
{
    internal static class BuildInfo
    {
        internal const string Version = "1.0.5";
    }

    internal static class Text
    {
        internal const string Title = "小白兔电商无障碍模组";
        internal const string Author = "作者：quanolor";
        internal const string Declaration = "声明：本模组完全免费，禁止任何个人或组织将其用于牟利，亦禁止擅自修改后再次发布。";
        internal const string MenuPrompt = "请选择：";
        internal const string MenuFirst = "1：安装";
        /// <summary>
        /// Menu uses \r\n line breaks and lists four numbered options, which matches the range of 1
        /// to 4 named in InvalidChoice; MenuFirst repeats only its first line.
        /// </summary>
        internal const string Menu = "1：安装\r\n2：卸载\r\n3：选择游戏所在目录\r\n4：退出\r\n输入对应数字按回车执行\r\n";
        internal const string EnteredChoice = "已输入：";
        internal const string Return = "\r\n按回车返回主菜单。";
        internal const string InvalidChoice = "输入有误，请输入 1 至 4 的数字，然后按回车。";
        internal const string NotGame = "该目录并非有效的游戏文件夹。回车浏览。";
        internal const string ChangeNotGame = "当前目录不是有效的游戏目录，按回车返回。";
        internal const string ChooseFolder = "请选择小白兔电商的游戏文件夹";
        internal const string NotFound = "未检测到游戏目录，回车后手动浏览。";
        internal const string BrowsePrompt = "按回车手动浏览文件夹。";
        internal const string PressEnterToBrowse = "请按回车浏览文件夹，或输入 4 退出。";
        /// <summary>
        /// MultipleGames and InvalidDirectoryChoice state the same input rule: a listed number, 0
        /// for manual selection, or q to quit.
        /// </summary>
        internal const string MultipleGames = "找到多个游戏目录，请输入对应数字并按回车；输入 0 手动选择，输入 q 退出：";
        internal const string InvalidDirectoryChoice = "请输入列表中的数字、0 或 q。";
        internal const string Cancelled = "已取消操作。";
        internal const string Installed = "安装完成。已有模组文件已覆盖更新。";
        internal const string Uninstalled = "卸载完成，模组文件、旧删档备份及相关日志、缓存已清理。游戏和当前存档未修改。";
        internal const string BackupsCleaned = "模组未安装；旧版删除存档备份已清理。游戏和当前存档未修改。";
        internal const string NotInstalled = "模组已卸载或未安装，无需卸载。";
        internal const string Shared = "检测到其他模组，已卸载本模组并清理旧删档备份；共用加载器、读屏组件、日志及配置予以保留，以免影响其他模组。";
        internal const string Running = "游戏正在运行，或无法确认游戏已经退出。请先退出游戏，再执行安装或卸载。";
        /// <summary>
        /// UnsafePath, ReadOnly, Recovery, RollbackFailed, RollbackDone, CleanupFailed and Error
        /// each end in a full-width colon with nothing after it, in the form of a prefix for a path
        /// or reason.
        /// </summary>
        internal const string UnsafePath = "路径不安全，已停止操作：";
        internal const string ReadOnly = "文件为只读，未开始修改：";
        internal const string PackageError = "安装程序内的文件损坏或清单无效，请重新获取安装程序。";
        internal const string SharedConflict = "目标目录中存在不同版本或归属不明的共用组件。为避免误覆盖其他模组，未执行安装。";
        internal const string Recovery = "发现上次未完成操作留下的文件，已停止自动修改。请保留此目录以便恢复：";
        internal const string RollbackFailed = "操作失败，且部分文件未能还原。请保留恢复目录：";
        internal const string RollbackDone = "操作失败，已还原本次修改。原因：";
        internal const string CleanupFailed = "文件操作已完成，但临时文件尚未清理干净，请保留并处理此目录：";
        internal const string Error = "操作未完成：";
        internal const string AccessDenied = "没有文件访问权限。请关闭占用文件的程序；必要时以管理员身份重新打开安装程序。";
        internal const string Busy = "另一个安装程序正在操作，请关闭后再试。";
    }
}
