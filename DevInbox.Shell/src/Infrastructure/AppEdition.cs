namespace DevInbox.Shell.Infrastructure;

/// <summary>
/// 标识产物身份 —— 由编译符号 <c>INTERNAL_BUILD</c> 决定。
/// 不读命令行或环境变量：那会让一个启动参数就能冒充内部版。
/// </summary>
public static class AppEdition
{
#if INTERNAL_BUILD
    public const bool IsInternal = true;
#else
    public const bool IsInternal = false;
#endif
}
