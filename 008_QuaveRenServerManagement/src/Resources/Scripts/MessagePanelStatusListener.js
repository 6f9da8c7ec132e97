SideWinder.define('SideWinder.MessagePanelStatusListener', SideWinder.IStatusListener, {});
