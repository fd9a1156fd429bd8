<%@ Page Language="C#" %>
<%-- Stand-in for the Okta sign-in, which can't be had here: it sends the visitor to the site's own login. --%>
<% Response.Redirect("DynamicLogin.html"); %>
