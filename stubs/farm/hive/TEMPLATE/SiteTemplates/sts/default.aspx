<html><body>Welcome to the home site</body></html>
