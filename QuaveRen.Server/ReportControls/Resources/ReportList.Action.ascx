<%@ Control Language="C#" LinePragmas="false" %>
<a href="#" class="reportAction" data-extension="<%# DataBinder.Eval(Parent, "DataItem.Value") %>"><%# DataBinder.Eval(Parent, "DataItem.Text") %></a>
