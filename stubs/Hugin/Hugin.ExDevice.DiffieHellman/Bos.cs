// Stand-in for Hugin.ExDevice.DiffieHellman.dll (the pairing key exchange of the real library): the till's Hugin
// driver (src/Okc/HuginGercek.cs) only checks that the file is present and calls nothing in it, so the stand-in
// holds no members.
