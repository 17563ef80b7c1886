// Stand-in for the separate PRINELIX Tunnel program, which cannot be had here. It does nothing:
// its built file only carries the product name and the three-part version that
// ExternalTunnel.VerifyBinary checks. The tests serve it as the tunnel release and, being newer
// than the launcher, as a launcher release for Updater.Prepare's file-version check.
return;
