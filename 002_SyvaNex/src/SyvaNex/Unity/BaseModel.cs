namespace SyvaNex.Unity
{
    /// <summary>
    /// 模块的数据结构 继承事件系统模块
    /// 负责管理模块的所有事件派发与监听
    /// </summary>
    public abstract class BaseModel : FEvent
    {
        /// <summary>
        /// 模块所在的数据结构
        /// </summary>
        public ModuleData Module { get; internal set; }
    }
}
