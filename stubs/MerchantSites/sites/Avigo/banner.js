document.write('<a href="http://www.avigo.de/"><img src="http://as1.falkag.de/b/468x60.gif" width="468" height="60" border="0"></a>');
