using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace IXMEDEX;

/// A avatar dos TIPOS DE PERFIL (estilo navegador):círculo na cor do tipo com um pictograma
// em branco — um “sorvete”, uma coroa, um clipe…
// Usado onde fica pequeno (gestor, chips). O avatar do USUÁRIO é outra coisa: ProfileAvatars.
internal static class ProfileAvatarView {
    // Cor por texto (nome ou #hex); se não for válida, cai no azul de reserva.
    internal static Brush BrushOf(string color) {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); } catch { return Brushes.SteelBlue; }
    }

    public static FrameworkElement Avatar(Profile p, double size, bool deferPhoto = false) {
        var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        if (p.Avatar == ProfileAvatars.Photo) {
            // Já decodificada? Aparece na hora.
            var ready = ProfileAvatars.Cached(p) ?? (deferPhoto ? null : ProfileAvatars.Load(p));
            if (ready != null) { g.Children.Add(PhotoCircle(ready)); return g; }
            // Ainda não: a foto viria só agora (decodificar um JPEG de 800×800 não é barato,
            // e fazê-lo todo num gerador abria o menu Perfil só alguns segundos depois).
            // Desenha-se já o símbolo da cor — a foto entra no lugar logo a seguir.
            if (deferPhoto)
                g.Dispatcher.BeginInvoke(() => {
                    var src = ProfileAvatars.Load(p);
                    if (src != null) { g.Children.Clear(); g.Children.Add(PhotoCircle(src)); }
                }, System.Windows.Threading.DispatcherPriority.Background);
        }
        Draw(g, p.Avatar == ProfileAvatars.Photo ? "" : p.Avatar, p.Color, p.Display, size);
        return g;
    }
    // A foto, recortada num círculo.
    internal static Ellipse PhotoCircle(ImageSource photo) => new Ellipse { Fill = new ImageBrush(photo) { Stretch = Stretch.UniformToFill } };

    internal static void Draw(Grid g, string avatar, string color, string name, double size) {
        Brush fill = BrushOf(color);
        // Interior SEM borda fina: o contorno escuro marcava a divisão vista nos chips e em
        // todo lado em que a duas coisas tocavam; o fundo escuro do MENU é que define a aba.
        g.Children.Add(new Ellipse { Fill = fill });
        Canvas fig = Figure(avatar, fill);
        if (fig != null) {
            g.Children.Add(new Viewbox { Child = fig, Margin = new Thickness(size * 0.14) });
        } else {
            g.Children.Add(new TextBlock {
                Text = name?.Length > 0 ? name.Substring(0, 1).ToUpper() : "?",
                Foreground = Brushes.White, FontWeight = FontWeights.SemiBold,
                FontSize = size * 0.50, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
    }

    // As seis figuras, por GÉNERO: "" é a inicial (o antigo comportamento); "1" uma pessoa;
    // "2" um gato; "3" um robô; "4" um urso; "5" um fantasma. Vetoriais, em branco por cima
    // da cor — 24×24, sem pixelização. VISÍVEIS do teclado (nome), para o leitor de ecrã.
    public static readonly string[] Figures = new[] { "1", "2", "3", "4", "5" };
    internal static string FigureName(string a) => a switch {
        "1" => L.T("Pessoa"), "2" => L.T("Gato"), "3" => L.T("Robô"),
        "4" => L.T("Urso"), "5" => L.T("Fantasma"), _ => L.T("Inicial"),
    };

    private static Canvas Figure(string avatar, Brush detail) {
        if (avatar is not ("1" or "2" or "3" or "4" or "5")) return null;
        Path P(string data, Brush fill) => new Path { Data = Geometry.Parse(data), Fill = fill };
        // Um ponto — um círculo por geometria, na cor do detalhe.
        Path Dot(double x, double y, double r) => P(FormattableString.Invariant($"M{x - r},{y} A{r},{r} 0 1 1 {x + r},{y} A{r},{r} 0 1 1 {x - r},{y} Z"), detail);
        var w = Brushes.White;
        // Vetoriais (24×24): saem nítidas em qualquer tamanho — ao contrário do glifo do
        // símbolo, que pixelizava nos chips. Todas em branco por cima da cor do círculo.
        UIElement[] parts = avatar switch {
            // Pessoa: cabeça + ombros/peito.
            "1" => new UIElement[] {
                P("M18.78 19.12C18.14 20.02 17.26 18.91 17.26 18.91C15.9 17.2 14.95 16.29 14.95 16.29C13.34 14.65 12 13.62 12 13.62C10.66 14.64 9.05 16.29 9.05 16.29C8.1 17.2 6.75 18.91 6.75 18.91C5.58 20 5.22 19.12 5.22 19.12C4.86 18.07 6.7 16.34 5.67 13.23C4.64 10.12 4.1 7.75 4.1 7.75Z", w),   // sobrancelhas
                P("M21.52 11.13C21.52 11.13 21.02 8.34 19.9 6.45C18.51 4.11 17.01 3 15.24 2.19C11.24 0.34 5.47 4.53 4.48 10.57C3.49 16.61 3.34 17.7 3.34 17.7H3.44C4.55 17.71 5.07 17.31 5.69 16.3C5.97 15.84 6.79 14.13 6.79 14.13L6.95 13.93C8.26 12.24 9.77 11.25 9.77 11.25C9.9 11.21 10.03 11.17 10.16 11.15C13.19 10.77 15.28 11.04 15.28 11.04C15.28 11.04 15.79 11.04 16.97 11.4C17.39 11.51 17.84 11.61 18.31 11.7C22.5 12.5 21.52 11.13 21.52 11.13ZM15 7.71C13.95 8.18 12.84 8.47 11.7 8.58C11.07 8.65 10.39 8.68 10.39 8.68C10.39 8.68 10.9 9.67 11.83 10.59C12.64 11.4 13.78 12.4 14.72 12.77C16.03 13.27 17.53 12.86 18.36 11.72C19.14 10.67 19.14 9.22 18.36 8.16C18.33 8.13 18.31 8.09 18.28 8.06C17.4 6.94 15.87 6.59 14.57 7.26C14.43 7.33 14.29 7.4 14.16 7.49Z", w), // cabelo
            },
            // Gato: orelhas + focinho com olhos e nariz.
            "2" => new UIElement[] {
                P("M2 19.36L6.55 13.21L6.75 5.88L12.19 12.58H11.92C11.42 12.57 5.76 12.71 5.26 13.05C4.76 13.4 3.74 17.68 3.26 18.81C2.66 20.21 2 19.36 2 19.36Z", w),     // cabeça
                Dot(9.3, 12.3, 1.3), Dot(14.7, 12.3, 1.3),                 // olhos
                P("M12.05 13.88C8.69 13.94 5.36 13.29 5.36 13.29C5.35 13.29 6.64 13.33 7.47 13.35C7.87 13.36 8.26 13.36 8.56 13.36C11.51 13.37 12.02 13.31 12.02 13.31C12.02 13.31 12.55 13.37 15.48 13.3C16.78 13.3 18.67 13.28 18.67 13.28C18.67 13.28 17.9 13.34 17.89 13.35C17.31 13.39 12.05 13.88 12.05 13.88Z", detail), // nariz
            },
            // Robô: antena + cabeça com detalhes.
            "3" => new UIElement[] {
                P("M7.51 7.25H2.61C2.25 7.25 2 7.75 2 7.75V13.84C2 13.84 2.25 14.34 2.61 14.34H7.51C7.7 14.34 7.8 14.25 7.8 14.25C7.8 14.25 7.91 14.14 7.91 13.94C7.91 13.37 7.91 7.86 7.91 7.46C7.91 7.33 7.87 7.24 7.87 7.24C7.87 7.24 7.77 7.24 7.51 7.25Z", w),   // antena
                Dot(12, 3.2, 1.6),                                        // ponta
                P("M22.42 9.76H16.51C16.13 9.76 15.76 9.92 15.5 10.2C15.23 10.48 15.08 10.85 15.08 11.24V16.08C15.08 16.47 15.23 16.84 15.5 17.12C15.77 17.4 16.13 17.56 16.51 17.56H22.42C22.8 17.56 23.17 17.4 23.44 17.12C23.71 16.84 23.86 16.47 23.86 16.08V11.24C23.89 10.83 23.77 10.43 23.52 10.11C23.29 9.8 22.92 9.61 22.53 9.58C22.49 9.58 22.46 9.57 22.42 9.76ZM19.58 14.98C18.61 14.98 17.83 13.88 17.32 12.84C18.71 12.94 19.5 13.94 20.61 13.19C20.9 12.99 21.15 12.74 21.35 12.45C21.47 12.8 21.57 13.54 20.79 14.31C20.49 14.6 20.06 14.98 19.58 14.98Z", w), // cabeça
                P("M15.46 14.04H17.31C17.31 14.04 17.61 13.93 17.62 13.69C17.65 12.94 16.47 12.47 14.91 12.44C13.86 12.43 12.81 12.57 11.8 12.88C10.84 13.16 10.35 13.74 10.37 14.1C10.37 14.35 10.66 14.48 10.66 14.48C12.44 15.06 13.46 14.84 15.46 14.04Z", detail), // boca
                P("M8.75 13.82C9.47 13.82 10.04 13.25 10.04 12.52C10.04 11.79 9.47 11.21 8.75 11.21C8.03 11.21 7.46 11.79 7.46 12.52C7.46 13.25 8.03 13.82 8.75 13.82Z", detail),     // olho esquerdo
                P("M11.81 13.81C12.54 13.81 13.11 13.24 13.11 12.51C13.11 11.78 12.54 11.21 11.81 11.21C11.1 11.21 10.52 11.79 10.52 12.52C10.52 13.24 11.09 13.81 11.81 13.81Z", detail), // olho direito
            },
            // Urso: orelhas + cara com olhos e focinho.
            "4" => new UIElement[] {
                P("M6.95 13.97C7.77 13.9 8.56 13.52 9.25 12.97C9.93 12.44 10.49 11.76 10.9 10.95C11.5 9.64 11.94 8.04 11.24 6.63C10.63 5.42 9.24 4.78 7.87 4.89C6.5 5.01 5.3 5.87 4.72 7.07C4.15 8.27 4.11 9.67 4.67 10.87C4.99 11.55 5.47 12.16 6.07 12.64C6.34 12.79 6.64 12.9 6.95 12.97V13.97Z", w),  // orelha esquerda
                P("M17.05 13.97C16.23 13.9 15.44 13.52 14.75 12.97C14.07 12.44 13.51 11.76 13.1 10.95C12.5 9.64 12.06 8.04 12.76 6.63C13.37 5.42 14.76 4.78 16.13 4.89C17.5 5.01 18.7 5.87 19.28 7.07C19.85 8.27 19.89 9.67 19.33 10.87C19.01 11.55 18.53 12.16 17.93 12.64C17.66 12.79 17.36 12.9 17.05 12.97V13.97Z", w), // orelha direita
                Dot(6.2, 6.6, 1.3), Dot(17.8, 6.6, 1.3),                   // dentro das orelhas
                P("M23.12 20.72C23.27 21.7 22.87 22.6 22.01 23.04C21.17 23.47 20.56 23.75 19.81 24C18.05 24.59 16.06 25 14.26 25C12.46 25 10.46 24.59 8.7 24C7.95 23.75 7.34 23.47 6.5 23.04C5.63 22.6 5.24 21.7 5.39 20.72C5.44 20.39 5.53 20.06 5.67 19.77C5.21 17.92 6.44 15.96 8.86 14.35C12.65 11.84 17.84 11.84 21.63 14.35C24.05 15.96 25.28 17.92 24.82 19.77C24.96 20.06 25.05 20.39 25.1 20.72H23.12ZM9.57 8.74C10.37 8.74 11.01 9.38 11.01 10.18C11.01 10.98 10.37 11.61 9.57 11.61C8.77 11.61 8.14 10.98 8.14 10.18C8.14 9.38 8.78 8.74 9.57 8.74ZM18.89 8.74C19.68 8.74 20.32 9.38 20.32 10.18C20.32 10.98 19.68 11.61 18.89 11.61C18.09 11.61 17.45 10.98 17.45 10.18C17.45 9.38 18.09 8.74 18.89 8.74ZM14.26 16.81C10.85 16.87 13.3 20.11 13.92 20.59C14.18 20.79 14.5 20.9 14.83 20.9C15.16 20.9 15.48 20.79 15.74 20.59C16.37 20.11 18.82 16.87 15.4 16.81H14.26ZM16.07 21.14C14.95 21.46 14.06 22.27 13.65 23.37C13.24 24.47 13.37 25.68 13.98 26.67C14.15 26.76 14.32 26.83 14.5 26.89C15.01 27.03 15.61 27.11 16.29 27.12C16.33 27.12 16.37 27.12 16.41 27.12C17.89 27.08 19.35 26.58 20.54 25.69C20.81 25.49 21.02 25.22 21.16 24.9C21.82 23.23 20.85 21.5 19.14 21.14C18.08 20.93 16.99 20.93 16.07 21.14ZM22.11 22.59C21.35 24.05 19.84 24.98 18.19 24.98C16.54 24.98 15.02 24.05 14.26 22.59C13.92 21.93 13.8 21.17 13.91 20.45C13.97 19.95 14.26 19.43 14.81 19.43C15.37 19.43 15.59 19.86 15.81 20.26C16.31 21.07 17.44 21.55 18.22 21.86C18.98 22.16 19.49 22.37 20.13 22.65C20.44 22.78 20.55 23.17 20.41 23.42C20.27 23.66 20.01 23.77 19.76 23.71C19.47 23.65 19.22 23.58 19.01 23.49C17.33 22.83 16.37 21.9 16.27 22.25C16.26 22.3 16.24 22.34 16.22 22.38C16.14 22.57 16.04 22.74 15.92 22.89C16.13 22.78 16.37 22.72 16.6 22.69C17.84 22.55 20.39 23.82 21.6 22.34C21.89 21.97 21.95 21.47 21.76 21.04C21.63 20.75 21.89 20.53 22.12 20.63C22.23 20.68 22.31 20.77 22.36 20.88C22.77 21.76 22.56 22.78 22.11 23.6V22.59Z", w), // cara
                Dot(9.3, 11.8, 1.2), Dot(14.7, 11.8, 1.2),                 // olhos
                P("M14.26 17.66C12.91 17.66 11.54 17.79 11.54 17.79C10.57 17.9 9.86 18.76 9.93 19.73C10.01 20.71 10.84 21.48 11.81 21.44C12.79 21.4 13.76 21.37 14.72 21.37C15.68 21.37 16.65 21.4 17.64 21.44C18.61 21.48 19.44 20.71 19.51 19.73C19.58 18.76 18.88 17.9 17.9 17.79C17.9 17.79 16.54 17.66 15.18 17.66H14.26Z", detail), // focinho
            },
            // Fantasma: corpo arredondado com os dois olhos.
            "5" => new UIElement[] {
                P("M4.82 9.46C4.82 9.46 5.94 8.27 7.67 8.27C7.9 8.27 8.13 8.29 8.35 8.34C9.94 8.64 10.61 9.97 11.46 10.72C12.22 11.39 13.63 11.33 13.99 11.26C13.49 7.61 10.35 4.79 6.53 4.79C3.19 4.79 0.65 6.68 0.65 6.68V12.48C0.65 14.4 1.23 17.33 2.61 19.82L3.01 19.33C3.45 18.77 3.86 18.24 4.51 17.95C4.9 17.78 5.4 17.71 6 17.71C6.73 17.71 7.41 17.74 8.15 17.74C9.39 17.74 10.61 17.52 11.11 16.07V12.53C10.27 12.67 10.25 13.64 8.42 13.9C7.49 14.03 6.06 13.87 5.29 13.15C4.36 12.27 4.43 10.82 4.82 9.46Z", w),  // corpo
                Dot(9.6, 11, 1.4), Dot(14.4, 11, 1.4),                     // olhos
            },
            _ => null,
        };
        if (parts == null) return null;
        // Canvas a escala fixa (24×24): o Viewbox dimensiona — e o vetor não pixeliza.
        var c = new Canvas { Width = 24, Height = 24 };
        foreach (var part in parts) c.Children.Add(part);
        return c;
    }
}
