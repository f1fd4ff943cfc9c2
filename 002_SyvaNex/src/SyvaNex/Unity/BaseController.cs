namespace SyvaNex.Unity
{
    /// <summary>
    /// 模块的控制器 负责业务逻辑
    /// </summary>
    public abstract class BaseController : IDisposableEx
    {
        /// <summary>
        /// 模块所在的数据结构
        /// </summary>
        public ModuleData Module { get; internal set; }

        public bool IsDisposed { get; set; }

        /// <summary>
        /// Only marks the controller; subclasses that hold resources must override and call base.
        /// </summary>
        public virtual void Dispose() => IsDisposed = true;
    }
}
