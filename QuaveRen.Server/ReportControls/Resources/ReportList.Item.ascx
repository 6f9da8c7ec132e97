<%@ Control Language="C#" LinePragmas="false" %>
<tr class="reportListItem"><td class="reportName" title="<%# DataBinder.Eval(Parent, "DataItem.Path") %>"><%# DataBinder.Eval(Parent, "DataItem.Name") %></td><td><%# DataBinder.Eval(Parent, "DataItem.LastModifiedOn") %></td><td class="reportActions"></td></tr>
