namespace GameVaultX;

/// <summary>The vector glyphs that Ui.Glyph draws.</summary>
internal enum UiGlyph { Home, Gamepad, Grid, Info, Power, Bell, Search, Play, Folder, Bolt, Star, Shield, Target, Box }
