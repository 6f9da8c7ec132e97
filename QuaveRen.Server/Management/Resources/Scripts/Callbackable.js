// Controls that call their server side: invoke(command, args) sends {CommandName, CommandArgs} as
// JSON through the page's callback (WebForm_DoCallback); the answer is {Status, CommandName, Data}
// with Data.Values (success) or Data.ErrorMessage (failure).
SideWinder.define('SideWinder.Callbackable', null, {
    constructed: function (options, callback) {
        this._callback = callback;
    },
    invoke: function (command, args, onSuccess, onFail) {
        var request = { CommandName: command, CommandArgs: [] };
        for (var key in (args || {})) {
            if (args.hasOwnProperty(key) && args[key] !== undefined) {
                var value = args[key];
                request.CommandArgs.push({
                    Key: key,
                    Value: value === null ? null : (typeof value === 'object' ? JSON.stringify(value) : String(value))
                });
            }
        }
        var context = { uniqueId: this.uniqueId, instance: this, success: onSuccess, fail: onFail };
        this._callback.call(this, JSON.stringify(request), context);
    },
    onResult: function (result, context) {
        // The handlers run after the page's callback bookkeeping is done, so they may start the
        // next callback themselves.
        window.setTimeout(function () { context.instance._onResult(result, context); }, 0);
    },
    _onResult: function (result, context) {
        var answer = JSON.parse(result);
        var data = answer.Data || {};
        if (answer.Status === SideWinder.Callbackable.CallbackStatus.Success) {
            // Values come as a list of {Key, Value}, or as an object from controls that write
            // their answers with Json.NET.
            var list = data.Values || [];
            var values = Array.isArray(list) ? {} : list;
            for (var i = 0; Array.isArray(list) && i < list.length; i++) {
                values[list[i].Key] = list[i].Value;
            }
            if (context.success) {
                context.success.call(context.instance, values);
            }
        } else if (context.fail) {
            context.fail.call(context.instance, data.ErrorMessage);
        } else {
            context.instance.notify(data.ErrorMessage, SideWinder.StatusListenerState.Error);
        }
    },
    onError: function (message, context) {
        window.setTimeout(function () { context.instance._onError(message, context); }, 0);
    },
    _onError: function (message, context) {
        if (context.fail) {
            context.fail.call(context.instance, message);
        } else {
            context.instance.notify(message, SideWinder.StatusListenerState.Error);
        }
    }
});
