namespace SOD.Common { }
