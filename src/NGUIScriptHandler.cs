/// <summary>
/// The handler names scripts pass to SetScript and RemoveScript (LuaToScriptObject).
/// </summary>
public enum NGUIScriptHandler
{
	OnSelect,
	OnTooltip,
	OnClick,
	OnPointerDown,
	OnDragStart,
	OnDrag,
	OnDragStop,
	OnDragDropStart,
	OnDragDropRelease,
}
