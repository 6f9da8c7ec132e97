<%@ Control Language="C#" LinePragmas="false" %>
</table>
