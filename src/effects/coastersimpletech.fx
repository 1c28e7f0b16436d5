// coastersimpletech.fx - placeholder effect for Rolling Coaster.
// The Direct3D stand-in only checks that this file exists and reads it; no shader is compiled.
